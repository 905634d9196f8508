using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;

namespace PribeNex
{
    public static class Self
    {
        public static string GetAppDomainName()
        {
            return AppDomain.CurrentDomain.FriendlyName;
        }

        public static string GetAssemblyName()
        {
            return Assembly.GetExecutingAssembly().GetName().Name ?? "Unbekannte Assembly";
        }

        public static string GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unbekannte Version";
        }

        public static string GetFullAssemblyPath()
        {
            string processModuleFileName = Process.GetCurrentProcess().ProcessName + ".exe";
            return Path.Combine(AppContext.BaseDirectory, processModuleFileName);
        }

        public static string GetAssemblyDirectoryName()
        {
            return AppContext.BaseDirectory;
        }

        public static string GetAssemblyFileNameWithoutExtension()
        {
            try
            {
                string processModuleFileName = Process.GetCurrentProcess().ProcessName + ".exe";
                string entryAssemblyPath = Path.Combine(AppContext.BaseDirectory, processModuleFileName);
                return Path.GetFileNameWithoutExtension(entryAssemblyPath);
            }
            catch
            {
                return "Unbekannte Anwendung";
            }
        }

        public static string GetClassAndMethodName()
        {
            StackTrace stackTrace = new StackTrace();
            for (int i = 1; i < stackTrace.FrameCount; i++)
            {
                MethodBase method = stackTrace.GetFrame(i)?.GetMethod();
                if (method?.DeclaringType != typeof(Self))
                {
                    return method.DeclaringType?.FullName + "." + method.Name;
                }
            }
            return "Unbekannte Klasse und Methode";
        }

        public static string GetCurrentProcessName()
        {
            return Process.GetCurrentProcess().ProcessName;
        }

        public static int GetCurrentProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }

        public static DateTime GetApplicationStartTime()
        {
            return Process.GetCurrentProcess().StartTime;
        }

        public static string GetExecutingUser()
        {
            return WindowsIdentity.GetCurrent()?.Name ?? "Unbekannter Benutzer";
        }

        public static string GetOperatingSystemInfo()
        {
            return Environment.OSVersion.ToString();
        }

        public static bool Is64BitProcess()
        {
            return Environment.Is64BitProcess;
        }

        public static string GetMachineName()
        {
            return Environment.MachineName;
        }

        public static string GetCurrentDirectory()
        {
            return Environment.CurrentDirectory;
        }

        public static string GetMacAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        public static IDictionary GetEnvironmentVariables()
        {
            return Environment.GetEnvironmentVariables();
        }

        public static bool IsDebugMode()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        public static string[] GetCommandLineArguments()
        {
            return Environment.GetCommandLineArgs();
        }

        public static string GetCurrentCulture()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        public static void LogErrorInformation(FileLog logger, Exception ex)
        {
            logger.WriteEntry("Fehler aufgetreten: " + ex.Message, FileLog.EntryType.Error);
            logger.WriteEntry("StackTrace: " + ex.StackTrace, FileLog.EntryType.Debug);
            if (ex.InnerException != null)
            {
                logger.WriteEntry("Innere Ausnahme: " + ex.InnerException.Message, FileLog.EntryType.Debug);
            }
            logger.WriteEntry("Verzeichnis der Assembly: " + GetAssemblyDirectoryName(), FileLog.EntryType.Information);
            logger.WriteEntry("Dateiname der Assembly ohne Erweiterung: " + GetAssemblyFileNameWithoutExtension(), FileLog.EntryType.Information);
            logger.WriteEntry("Name des aktuellen Prozesses: " + GetCurrentProcessName(), FileLog.EntryType.Information);
        }

        public static async Task<string> GetPublicIpAsync()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    return await client.GetStringAsync("https://api.ipify.org");
                }
            }
            catch
            {
                return "unbekannt";
            }
        }

        public static string GetPublicIp()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers.Add("User-Agent", "SelfTool");
                    return webClient.DownloadString("https://api.ipify.org");
                }
            }
            catch
            {
                return "unbekannt";
            }
        }

        public static void LogSelectedSelfInformation(FileLog logger, bool logAssemblyDirectory = true, bool logAssemblyFileNameWithoutExtension = true, bool logAssemblyVersion = true, bool logClassAndMethodName = true, bool logAssemblyName = true, bool logFullAssemblyPath = true, bool logCurrentProcessId = true, bool logCurrentProcessName = true, bool logApplicationStartTime = true, bool logExecutingUser = true, bool logOperatingSystemInfo = true, bool logIs64BitProcess = true, bool logMachineName = true, bool logCurrentDirectory = true, bool logIsDebugMode = true, bool logAppDomainName = true, bool logCurrentCulture = true, bool logCommandLineArguments = true)
        {
            if (logAssemblyDirectory)
            {
                logger.WriteEntry("Verzeichnis der Assembly: " + GetAssemblyDirectoryName(), FileLog.EntryType.Information);
            }
            if (logAssemblyFileNameWithoutExtension)
            {
                logger.WriteEntry("Dateiname der Assembly ohne Erweiterung: " + GetAssemblyFileNameWithoutExtension(), FileLog.EntryType.Information);
            }
            if (logAssemblyVersion)
            {
                logger.WriteEntry("Versionsnummer der Assembly: " + GetAssemblyVersion(), FileLog.EntryType.Information);
            }
            if (logClassAndMethodName)
            {
                logger.WriteEntry("Klasse und Methode: " + GetClassAndMethodName(), FileLog.EntryType.Information);
            }
            if (logAssemblyName)
            {
                logger.WriteEntry("Name der Assembly: " + GetAssemblyName(), FileLog.EntryType.Information);
            }
            if (logFullAssemblyPath)
            {
                logger.WriteEntry("Vollständiger Pfad der Assembly: " + GetFullAssemblyPath(), FileLog.EntryType.Information);
            }
            if (logCurrentProcessId)
            {
                logger.WriteEntry($"Prozess-ID: {GetCurrentProcessId()}", FileLog.EntryType.Information);
            }
            if (logCurrentProcessName)
            {
                logger.WriteEntry("Name des aktuellen Prozesses: " + GetCurrentProcessName(), FileLog.EntryType.Information);
            }
            if (logApplicationStartTime)
            {
                logger.WriteEntry($"Startzeit der Anwendung: {GetApplicationStartTime()}", FileLog.EntryType.Information);
            }
            if (logExecutingUser)
            {
                logger.WriteEntry("Ausführender Benutzer: " + GetExecutingUser(), FileLog.EntryType.Information);
            }
            if (logOperatingSystemInfo)
            {
                logger.WriteEntry("Betriebssysteminformationen: " + GetOperatingSystemInfo(), FileLog.EntryType.Information);
            }
            if (logIs64BitProcess)
            {
                logger.WriteEntry($"Ist 64-Bit-Prozess: {Is64BitProcess()}", FileLog.EntryType.Information);
            }
            if (logMachineName)
            {
                logger.WriteEntry("Computername: " + GetMachineName(), FileLog.EntryType.Information);
            }
            if (logCurrentDirectory)
            {
                logger.WriteEntry("Aktuelles Arbeitsverzeichnis: " + GetCurrentDirectory(), FileLog.EntryType.Information);
            }
            if (logIsDebugMode)
            {
                logger.WriteEntry($"Läuft im Debug-Modus: {IsDebugMode()}", FileLog.EntryType.Information);
            }
            if (logAppDomainName)
            {
                logger.WriteEntry("Name der Anwendungsdomäne: " + GetAppDomainName(), FileLog.EntryType.Information);
            }
            if (logCurrentCulture)
            {
                logger.WriteEntry("Aktuelle Kultur: " + GetCurrentCulture(), FileLog.EntryType.Information);
            }
            if (logCommandLineArguments)
            {
                logger.WriteEntry("Befehlszeilenargumente: " + string.Join(" ", GetCommandLineArguments()), FileLog.EntryType.Information);
            }
        }
    }
}
