// Stands in for HeaderValues<T> of Microsoft.Http (the WCF REST Starter Kit), which no registry
// serves: the values of one request header, sent joined by ", ".
using System.Collections.ObjectModel;

namespace Microsoft.Http
{
    public class HeaderValues<T> : Collection<T>
    {
        public void AddString(string value)
        {
            Add((T)(object)value);
        }
    }
}
