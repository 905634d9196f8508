/*
 * Plain result holder: whether Hello is available, the reason, and a TPM text.
 */
namespace WelraNo.App
{
    internal sealed class HelloVerfuegbarkeit
    {
        public bool Verfuegbar;
        public string Grund;
        public string Tpm;
    }
}
