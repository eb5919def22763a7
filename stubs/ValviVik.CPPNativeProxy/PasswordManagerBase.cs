// Stands in for CribMaster's native password manager (ValviVik.CPPNativeProxy.PasswordManagerBase): clear-text
// passwords only; CribMaster's native password hash is not available here.
using System;

namespace ValviVik.CPPNativeProxy
{
    public class PasswordManagerBase
    {
        /// <summary>CribMaster's password option; other values than cleartext are its encrypted options.</summary>
        public enum EncryptionOption { cleartext = 0 }

        protected EncryptionOption _encrypt;

        public EncryptionOption GetEncryptionOption
        {
            get { return _encrypt; }
        }

        public string EncryptPassword(string employeeID, string password)
        {
            throw new NotSupportedException(string.Format("CribMaster's password encryption (option {0}) is not available", (int)_encrypt));
        }
    }
}
