/*
 * Holds one archive owner's database id, logon name and SID, plus the email filled in from the
 * directory lookup. Email is stored in lower case.
 */
namespace ExportSQLRawDataTool
{
    using System;

    public class MAUser
    {

        public MAUser()
        {
            this.UserId = 0;
            this.LogonName = "";
            this.UserSID = "";
            this.email = "";
            this.IsBCC = false;
        }

        public Int32 UserId { get; set; }

        public string LogonName { get; set; }

        public string UserSID { get; set; }

        private string email;

        public string Email
        {
            get { return email; }
            // A mixed-case address is stored in lower case, so later reads always return lower
            // case.
            set { email = value.ToLower(); }
        }

        public bool IsBCC { get; set; }
    }
}
