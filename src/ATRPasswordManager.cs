/*
 * Static facade over one private PasswordManagerBase instance, whose encryption mode starts from
 * the local setting "EncryptionOption" (default 0) and can be changed for all callers by
 * SetManagerEncryption. Encrypted modes compare the candidate's encryption with the stored value;
 * cleartext compares plainly.
 */
using ValviVik.ATR.Data;
using ValviVik.CPPNativeProxy;

namespace ValviVik.ATR.BOL
{
    public class ATRPasswordManager : PasswordManagerBase
    {
        static ATRPasswordManager _manager = new ATRPasswordManager();

        private ATRPasswordManager()
        {
            _encrypt = (EncryptionOption) LocalSettings.GetSetting("EncryptionOption", 0);
        }

        public static void SetManagerEncryption(EncryptionOption option)
        { _manager._encrypt = option; }

        public static bool ValidatePassword(string employeeID, string candidate, string password)
        {
            bool valid = false;

            if(_manager._encrypt > EncryptionOption.cleartext)
            {
                // Encryption is keyed on employeeID, so the same candidate can encrypt differently
                // per employee.
                string encrypted = _manager.EncryptPassword(employeeID, candidate);
                valid = encrypted.Equals(password);
            }
            else
            {
                // Null and empty count as the same empty password here, so a null candidate
                // matches an empty stored one.
                valid =  (IsPasswordNull(employeeID, candidate) && (IsPasswordNull(employeeID, password))) || (string.CompareOrdinal(candidate, password) == 0);                
            }

            return valid;
        }

        public static bool IsPasswordNull(string employeeID, string password)
        {
            if (_manager.GetEncryptionOption == EncryptionOption.cleartext )
            {
                return string.IsNullOrEmpty(password);
            }
            // A stored encryption of the empty string also means no password.
            return (string.IsNullOrEmpty(password) || string.Equals(_manager.EncryptPassword(employeeID, string.Empty), password));
        }

        public static string EncryptNewPassword(string employeeID, string password)
        {
            string pasw = password;
            // In cleartext the password is returned unchanged.
            if (_manager._encrypt > EncryptionOption.cleartext)
            {
                pasw = _manager.EncryptPassword(employeeID, password);
            }

            return pasw;
        }
    }
}
