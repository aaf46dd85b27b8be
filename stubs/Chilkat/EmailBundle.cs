// Stand-in for Chilkat's EmailBundle (the licensed Chilkat .NET library can't be had here): the messages one mailbox fetch returned.
using System;
using System.Collections.Generic;

namespace Chilkat
{
    public class EmailBundle : IDisposable
    {
        private readonly List<Email> emails = new List<Email>();

        public int MessageCount
        {
            get { return emails.Count; }
        }

        public bool AddEmail(Email email)
        {
            emails.Add(email);
            return true;
        }

        public Email GetEmail(int index)
        {
            return emails[index];
        }

        public void Dispose()
        {
            foreach (Email email in emails)
                email.Dispose();
            emails.Clear();
        }
    }
}
