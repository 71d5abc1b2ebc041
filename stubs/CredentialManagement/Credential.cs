// Stand-in for the CredentialManagement package, which reads the Windows Credential Manager.
// There is no Credential Manager here, so Load finds nothing and returns false.
using System;

namespace CredentialManagement
{
    public class Credential : IDisposable
    {
        public String Target { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }

        public bool Load()
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
