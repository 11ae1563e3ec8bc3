/*
 * Holds one named INF section and eagerly reads its lines when it is constructed. Lines are found
 * by starting over from the first line of the section on each pass and stepping forward, so the
 * wrapper needs no saved position between passes.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    using System.Collections.Generic;

    using SetupApiWrapper;

    public class RawInfSection : RawInfItemBase, IRawInfSection
    {
        private const uint NoError = 0;

        private const uint NoMoreItemsError = 0x80070103;

        private readonly List<IRawInfLine> _lines = new List<IRawInfLine>();

        /// <summary>
        /// The InfFile is shared with the owning RawInfFile and with every other section.
        /// </summary>
        public RawInfSection(string name, InfFile infItem)
            : base(infItem)
        {
            Name = name;
            CollectLines();
        }

        public string Name { get; private set; }

        public IEnumerable<IRawInfLine> Lines
        {
            get
            {
                return _lines;
            }
        }

        // According to this article, "line" may contain subline.
        // https://blogs.msdn.microsoft.com/ntdebugging/2010/02/13/understanding-inf-files-manufacturer-sections-topic-only-version/
        // I don't find out how can it be and I hope it doesn't
        private void CollectLines()
        {
            InfFile rawInfFile = GetInfItem<InfFile>();
            uint errorCode = 0;
            // sublineCounter is the index of the line fetched in the current pass: pass n finds
            // the first line and then steps forward n times.
            int sublineCounter = 0;
            while (errorCode == NoError)
            {
                InfLine rawInfLine = rawInfFile.FindFirstLine(Name);

                // On the first pass, an error left by FindFirstLine means the section has no
                // lines, so the section keeps an empty list instead of throwing.
                if (sublineCounter == 0 && ((InfError)rawInfFile).LastError != NoError)
                {
                    return;
                }

                ThrowIfError();
                {
                    // Example: with sublineCounter 2, FindNextLine runs twice and lands on the
                    // third line; reading n lines therefore costs about n squared calls.
                    for (int counter = 0; counter < sublineCounter; counter++)
                    {
                        errorCode = rawInfLine.FindNextLine();
                        ThrowIfError();
                        // Running out of lines stops the walk early, so errorCode stays non-zero;
                        // that line is not added and the outer loop ends.
                        if (errorCode == NoMoreItemsError)
                        {
                            break;
                        }
                    }
                }
                if (errorCode == NoError)
                {
                    RawInfLine newRawInfLine = new RawInfLine(rawInfLine);
                    _lines.Add(newRawInfLine);
                }
                ++sublineCounter;
            }
        }
    }
}
