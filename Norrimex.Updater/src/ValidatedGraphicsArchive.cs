/*
 * Bundles an archive path, its validated payload and a read-only view of previous copies. The
 * constructor is internal, so only this assembly can create one.
 */
using System.Collections.Generic;
using System.IO;

namespace Norrimex.Updater
{
    public sealed class ValidatedGraphicsArchive
    {
        internal ValidatedGraphicsArchive(string path, ValidatedGraphicsPayload file,
                                          IList<ValidatedGraphicsCopy> previous)
        {
            Path = path;
            File = file;
            // ReadOnlyCollection wraps the given list without copying it, so later changes to that
            // list show through. A null list throws ArgumentNullException.
            PreviousCopies = new System.Collections.ObjectModel.ReadOnlyCollection<ValidatedGraphicsCopy>(previous);
        }

        public string Path { get; private set; }
        public ValidatedGraphicsPayload File { get; private set; }

        /// <summary>The preserved previous copies carried alongside the payload (may be empty).</summary>
        public IList<ValidatedGraphicsCopy> PreviousCopies { get; private set; }
    }
}
