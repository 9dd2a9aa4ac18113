// Stand-in for GHI.IO.Storage: the SD card is the folder /SD of this machine (the folder that
// \SD maps to under MONO_IOMAP=all); no such folder means no card.
using System;
using System.IO;

namespace GHI.IO.Storage
{
    public class SDCard
    {
        public const string Folder = "/SD";

        public SDCard()
        {
            if (!Directory.Exists(Folder))
                throw new InvalidOperationException("No SD card: " + Folder + " does not exist");
        }

        public bool IsMounted { get; private set; }

        public void Mount()
        {
            IsMounted = true;
        }

        public string RootDirectory { get { return "\\SD"; } }
    }
}

// Namespaces the firmware imports but uses nothing of; a type each makes them exist.
namespace GHI.IO { internal static class Namespace { } }
namespace GHI.IO.Serial { internal static class Namespace { } }
