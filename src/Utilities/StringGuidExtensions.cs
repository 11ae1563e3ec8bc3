namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Guids from text: a GUID written as text, or a stable hash of any text.
    /// </summary>
    public static class StringGuidExtensions
    {
        /// <summary>
        /// The GUID the text spells, or (when it spells none, or <paramref name="hash"/> is set) the
        /// MD5 hash of its UTF-8 bytes as a GUID, so equal texts give equal GUIDs. Null gives Guid.Empty.
        /// </summary>
        public static Guid ToGuid(this string value, bool hash = false)
        {
            if (value == null)
            {
                return Guid.Empty;
            }

            if (!hash && Guid.TryParse(value, out Guid guid))
            {
                return guid;
            }

            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }
    }
}
