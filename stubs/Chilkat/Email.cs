// Stand-in for Chilkat's Email (the licensed Chilkat .NET library can't be had here): the sender and attachments of one fetched message.
using System;
using System.Collections.Generic;

namespace Chilkat
{
    public class Email : IDisposable
    {
        private readonly List<KeyValuePair<string, byte[]>> attachments = new List<KeyValuePair<string, byte[]>>();

        public string From { get; set; }

        public int NumAttachments
        {
            get { return attachments.Count; }
        }

        public bool AddDataAttachment(string fileName, byte[] content)
        {
            attachments.Add(new KeyValuePair<string, byte[]>(fileName, content));
            return true;
        }

        public string GetAttachmentFilename(int index)
        {
            return attachments[index].Key;
        }

        public byte[] GetAttachmentData(int index)
        {
            return attachments[index].Value;
        }

        public void Dispose()
        {
            attachments.Clear();
        }
    }
}
