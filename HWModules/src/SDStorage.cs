/*
 * Mounts the SD card the first time Instance is read; the lock ensures that threads asking
 * together create and mount it only once. FlushBuffers then writes out what is pending on the \SD
 * volume.
 */
using GHI.IO.Storage;
using Microsoft.SPOT.IO;

namespace HWModules
{
    /// <summary>
    /// The SD card, mounted as \SD the first time anything asks for it.
    /// </summary>
    public sealed class SDStorage
    {
        private static SDStorage _instance;
        private static readonly object instanceLock = new object();
        private readonly SDCard _card;

        public static SDStorage Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (_instance == null)
                        _instance = new SDStorage();
                    return _instance;
                }
            }
        }

        private SDStorage()
        {
            _card = new SDCard();
            // If Mount throws, the exception leaves the constructor before _instance is set, so
            // the next Instance read tries to mount again.
            _card.Mount();
        }

        public void FlushBuffers()
        {
            new VolumeInfo("\\SD").FlushAll();
        }
    }
}
