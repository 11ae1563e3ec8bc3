/*
 * Wraps one directory query result, either a SearchResult or a PropertyCollection, behind a single
 * read API with typed getters. Each accessor reads from the SearchResult when one is set,
 * otherwise from the PropertyCollection, and otherwise returns a default value. Every property
 * name read from a source is recorded. Dispose later walks the values of those recorded properties
 * and disposes any that implement IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using Replay.Common.Implementation.Utilities;

namespace Replay.Common.Implementation.AD
{
    public class QueryResult : IDisposable
    {
        #region Constructors

        public QueryResult(PropertyCollection propertyCollection) : this()
        {
            PropertyCollection = propertyCollection;
        }

        public QueryResult(SearchResult searchResult) : this()
        {
            SearchResult = searchResult;
        }

        /// <summary>
        /// Both public constructors chain here, so the tracking dictionary exists before any
        /// accessor can record a name.
        /// </summary>
        protected QueryResult()
        {
            _usedProperties = new Dictionary<string, int>();
        }

        #endregion

        #region Destructor

        ~QueryResult()
        {
            Dispose(false);
        }

        #endregion


        #region Properties
        /// <summary>
        /// Each public constructor sets just one of these two sources and leaves the other null.
        /// </summary>
        private PropertyCollection PropertyCollection { get; set; }

        private SearchResult SearchResult { get; set; }

        #endregion

        #region Fields
        /// <summary>
        /// Used as a set of property names that were read; the int value is always 0. The default
        /// comparer is case-sensitive, so "cn" and "CN" are stored as two separate entries.
        /// </summary>
        private readonly Dictionary<string, int> _usedProperties;
        #endregion

        /// <summary>
        /// Returns the raw value collection for the property, not a converted value, and records
        /// the name for disposal.
        /// </summary>
        public IEnumerable this[string propertyName]
        {
            get
            {
                if (SearchResult != null)
                {
                    AddPropertyName(propertyName);
                    return SearchResult.Properties[propertyName];
                }
                else if (PropertyCollection != null)
                {
                    AddPropertyName(propertyName);
                    return PropertyCollection[propertyName];
                }
                else
                {
                    // With no source, the indexer returns null, while the typed getters below
                    // return non-null defaults.
                    return null;
                }
            }
        }

        public string GetString(string propertyName)
        {
            if (SearchResult != null)
            {
                AddPropertyName(propertyName);
                return SearchResult.Properties.GetString(propertyName);
            }
            if (PropertyCollection != null)
            {
                AddPropertyName(propertyName);
                return PropertyCollection.GetString(propertyName);
            }
            // Falls back to an empty string when neither source was supplied.
            return string.Empty;
        }

        public IEnumerable<string> GetStringCollection(string propertyName)
        {
            if (SearchResult != null)
            {
                AddPropertyName(propertyName);
                return SearchResult.Properties.GetStringCollection(propertyName);
            }
            if (PropertyCollection != null)
            {
                AddPropertyName(propertyName);
                return PropertyCollection.GetStringCollection(propertyName);
            }
            // Falls back to a new empty list, so callers can enumerate the result without a null
            // check.
            return new List<string>();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int", Justification = "Naming hell")]
        public int GetInt(string propertyName)
        {
            if (SearchResult != null)
            {
                AddPropertyName(propertyName);
                return SearchResult.Properties.GetInt(propertyName);
            }
            if (PropertyCollection != null)
            {
                AddPropertyName(propertyName);
                return PropertyCollection.GetInt(propertyName);
            }
            // Falls back to 0, so a missing source cannot be told apart from a stored zero.
            return 0;
        }

        public Guid GetGuid(string propertyName)
        {
            if (SearchResult != null)
            {
                AddPropertyName(propertyName);
                return SearchResult.Properties.GetGuid(propertyName);
            }
            if (PropertyCollection != null)
            {
                AddPropertyName(propertyName);
                return PropertyCollection.GetGuid(propertyName);
            }
            // Falls back to Guid.Empty when neither source was supplied.
            return Guid.Empty;
        }

        public bool GetBoolean(string propertyName)
        {
            if (SearchResult != null)
            {
                AddPropertyName(propertyName);
                return SearchResult.Properties.GetBool(propertyName);
            }
            if (PropertyCollection != null)
            {
                AddPropertyName(propertyName);
                return PropertyCollection.GetBool(propertyName);
            }
            return false;
        }

        /// <summary>
        /// Records the name even when the property turns out to be absent, so Dispose will look it
        /// up too.
        /// </summary>
        public bool Contains(string propertyName)
        {
            if (SearchResult != null)
            {
                AddPropertyName(propertyName);
                return SearchResult.Properties.Contains(propertyName);
            }
            if (PropertyCollection != null)
            {
                AddPropertyName(propertyName);
                return PropertyCollection.Contains(propertyName);
            }
            return false;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because explicit disposal has already done all the
            // cleanup work.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Adds a name only once, so repeated reads of one property cause a single disposal pass
        /// over its values.
        /// </summary>
        private void AddPropertyName(string propertyName)
        {
            if (!_usedProperties.ContainsKey(propertyName))
            {
                _usedProperties.Add(propertyName, 0);
            }
        }

        /// <summary>
        /// Values that do not implement IDisposable are skipped. For example, string values are
        /// left alone and only disposable values are disposed.
        /// </summary>
        private static void DisposeProperties(System.Collections.IEnumerable propertyCollection)
        {
            foreach (var property in propertyCollection)
            {
                var disposable = property as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// On the finalizer path (disposing is false) nothing is touched, because the referenced
        /// managed objects may already have been finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (SearchResult != null)
                {
                    foreach (var propertyName in _usedProperties)
                    {
                        DisposeProperties(SearchResult.Properties[propertyName.Key]);
                    }
                }
                if (PropertyCollection != null)
                {
                    foreach (var propertyName in _usedProperties)
                    {
                        DisposeProperties(PropertyCollection[propertyName.Key]);
                    }
                }
                // Clearing the names makes a second Dispose call find nothing to walk, so values
                // are not disposed twice through this instance.
                _usedProperties.Clear();
            }
        }
        #endregion
    }
}
