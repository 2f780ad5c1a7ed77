// Stand-in for the Windows Runtime's Windows.Security.Credentials.PasswordCredential, which holds
// the Wi-Fi Direct legacy passphrase.
namespace Windows.Security.Credentials
{
    public sealed class PasswordCredential
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
