using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A bitmap that keeps only its runs of set bits, ordered and merged, so a bitmap over a whole
    /// disk costs memory per run, not per bit.
    /// </summary>
    public class SparseBitmap : IBitmap
    {
        // Runs of set bits as [Start, End), ordered by Start, never touching or overlapping.
        private readonly List<KeyValuePair<ulong, ulong>> _runs = new List<KeyValuePair<ulong, ulong>>();

        public SparseBitmap(ulong count)
        {
            Count = count;
        }

        public ulong Count { get; }

        public bool GetAt(ulong index)
        {
            int i = FirstRunEndingAfter(index);
            return i < _runs.Count && _runs[i].Key <= index;
        }

        public void SetRange(ulong offset, ulong length, bool value)
        {
            if (offset > Count || length > Count - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            if (length == 0)
            {
                return;
            }

            ulong end = offset + length;
            // Runs that overlap or (when setting) touch [offset, end) are taken out, and what of
            // them lies outside the range is put back.
            int first = FirstRunEndingAfter(value && offset > 0 ? offset - 1 : offset);
            int last = first;
            while (last < _runs.Count && (value ? _runs[last].Key <= end : _runs[last].Key < end))
            {
                last++;
            }

            ulong start = offset;
            ulong stop = end;
            var kept = new List<KeyValuePair<ulong, ulong>>();
            for (int i = first; i < last; i++)
            {
                var run = _runs[i];
                if (value)
                {
                    start = Math.Min(start, run.Key);
                    stop = Math.Max(stop, run.Value);
                }
                else
                {
                    if (run.Key < offset)
                    {
                        kept.Add(new KeyValuePair<ulong, ulong>(run.Key, offset));
                    }

                    if (run.Value > end)
                    {
                        kept.Add(new KeyValuePair<ulong, ulong>(end, run.Value));
                    }
                }
            }

            _runs.RemoveRange(first, last - first);
            if (value)
            {
                kept.Add(new KeyValuePair<ulong, ulong>(start, stop));
            }

            _runs.InsertRange(first, kept);
        }

        public ulong GetNextSetBit(ulong index)
        {
            int i = FirstRunEndingAfter(index);
            if (i == _runs.Count)
            {
                return Count;
            }

            return Math.Max(_runs[i].Key, index);
        }

        public ulong CountSetBits()
        {
            ulong total = 0;
            foreach (var run in _runs)
            {
                total += run.Value - run.Key;
            }

            return total;
        }

        public IEnumerable<IndexLengthPair> EnumerateExtents()
        {
            foreach (var run in _runs.ToArray())
            {
                yield return new IndexLengthPair { Index = run.Key, Length = run.Value - run.Key };
            }
        }

        public IBitmap TranslateUnits(ulong currentUnitSize, ulong newUnitSize)
        {
            var result = new SparseBitmap((Count * currentUnitSize + newUnitSize - 1) / newUnitSize);
            foreach (var run in _runs)
            {
                ulong start = run.Key * currentUnitSize / newUnitSize;
                ulong end = (run.Value * currentUnitSize + newUnitSize - 1) / newUnitSize;
                result.SetRange(start, end - start, true);
            }

            return result;
        }

        // The index of the first run whose end lies after index (binary search).
        private int FirstRunEndingAfter(ulong index)
        {
            int low = 0;
            int high = _runs.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (_runs[middle].Value > index)
                {
                    high = middle;
                }
                else
                {
                    low = middle + 1;
                }
            }

            return low;
        }
    }
}
