/*
 * Presents an SD card to a USB host as mass storage: the client device is activated, the card is
 * attached as logical unit 0, and that unit is then enabled.
 */
using System;
using System.Threading;
using Microsoft.SPOT;

using GHI.Usb;
using GHI.Usb.Client;
using GHI.Usb.Host;
using GHI.IO.Storage;

namespace USB_MSC {
    public class Program {
        public static void Main() {
            MassStorage massStorage = new MassStorage();
            Controller.ActiveDevice = massStorage;

            Thread.Sleep(250);
            SDCard sd;
            try { sd = new SDCard(); } catch { throw new Exception("SD card not detected"); }

            Thread.Sleep(250);
            massStorage.AttachLogicalUnit(sd, 0, " ", " ");

            Thread.Sleep(250);
            massStorage.EnableLogicalUnit(0);

            // A timeout of -1 waits forever, so Main never returns.
            Thread.Sleep(-1);
        }
    }
}
