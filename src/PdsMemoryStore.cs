/*
 * Keeps QueueRow objects in memory keyed by their Id, with every read and write done under a lock
 * on the one dictionary, so each operation runs whole against other threads. Rows go in through
 * Save, are read by key through the indexer or Load, and leave through Remove, Pop, PopAll or
 * Cleanup. A missing key or an empty store yields null rather than an exception.
 */
using Beans;
using System.Collections.Generic;
using System.Linq;

namespace Elvetia.PDS.Framework
{
    public class PdsMemoryStore
    {
        private readonly IDictionary<string, QueueRow> _elements = new Dictionary<string, QueueRow>();

        public PdsMemoryStore() { }

        public QueueRow this[string elementId]
        {
            get
            {
                lock (_elements)
                {
                    if (!_elements.ContainsKey(elementId))
                    {
                        return null;
                    }

                    return _elements[elementId];
                }
            }
        }

        public QueueRow Load(string elementId)
        {
            lock (_elements)
            {
                return _elements.ContainsKey(elementId) ? _elements[elementId] : null;
            }
        }
        public void Save(QueueRow element)
        {
            lock (_elements)
            {
                // A second row with an Id already stored replaces the first instead of throwing.
                if (_elements.ContainsKey(element.Id))
                {
                    _elements[element.Id] = element;
                }
                else
                {
                    _elements.Add(element.Id, element);
                }
            }
        }
        public void Remove(string elementId)
        {
            lock (_elements)
            {
                if (_elements.ContainsKey(elementId))
                {
                    _elements.Remove(elementId);
                }
            }
        }

        public List<QueueRow> PopAll()
        {
            lock (_elements)
            {
                var result = new List<QueueRow>();

                foreach (var pair in _elements)
                {
                    result.Add(_elements[pair.Key]);
                }

                // Clearing inside the same lock as the copy means no row saved by another thread
                // can be lost between the two steps.
                _elements.Clear();

                return result;
            }
        }

        public void Cleanup()
        {
            lock (_elements)
            {
                // The entries are copied first because removing keys while enumerating the
                // dictionary itself would throw.
                foreach (var pair in _elements.ToList())
                {
                    _elements.Remove(pair.Key);
                }
            }
        }

        public QueueRow Pop()
        {
            lock (_elements)
            {
                QueueRow result = null;

                if (_elements.Count > 0)
                {
                    // Takes whichever key the dictionary enumerates first, and Dictionary promises
                    // no order, so Pop is not first-in-first-out.
                    var enumerator = _elements.Keys.GetEnumerator();

                    if (enumerator.MoveNext())
                    {
                        string elementId = enumerator.Current;

                        result = _elements[elementId];

                        _elements.Remove(elementId);
                    }
                }

                return result;
            }
        }

    }
}
