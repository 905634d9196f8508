/*
 * Exception carrying a Windows Hello outcome: the program's HelloStatus and the raw Windows status
 * text, both also joined into the message.
 */
using System;

namespace WelraNo.App
{
    internal sealed class HelloAusnahme : Exception
    {
        internal HelloAusnahme(HelloStatus status, string windowsStatus)
            : base("Windows Hello: " + status + " (" + windowsStatus + ")")
        {
            Status = status;
            WindowsStatus = windowsStatus;
        }

        internal HelloStatus Status { get; private set; }
        internal string WindowsStatus { get; private set; }
    }
}
