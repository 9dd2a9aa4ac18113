// Stand-in for GHI.Usb.Client: the board's USB device port. It exposes nothing to a host here;
// it prints what it would expose and keeps that state.
using System;
using GHI.IO.Storage;
using Microsoft.SPOT;

namespace GHI.Usb.Client
{
    public abstract class BaseDevice
    {
    }

    public class MassStorage : BaseDevice
    {
        private readonly SDCard[] units = new SDCard[8];
        private readonly bool[] enabled = new bool[8];

        public void AttachLogicalUnit(SDCard card, int logicalUnit, string vendor, string product)
        {
            units[logicalUnit] = card;
            Debug.Print("USB mass storage: logical unit " + logicalUnit + " = SD card " + card.RootDirectory + " (" + SDCard.Folder + ")");
        }

        public void EnableLogicalUnit(int logicalUnit)
        {
            if (units[logicalUnit] == null)
                throw new InvalidOperationException("Logical unit " + logicalUnit + " is not attached");
            enabled[logicalUnit] = true;
            Debug.Print("USB mass storage: logical unit " + logicalUnit + " enabled");
        }

        public bool IsEnabled(int logicalUnit) { return enabled[logicalUnit]; }
    }

    public static class Controller
    {
        private static BaseDevice active;

        public static BaseDevice ActiveDevice
        {
            get { return active; }
            set { active = value; Debug.Print("USB device port: active device = " + (value == null ? "none" : value.GetType().Name)); }
        }
    }
}

// Namespaces the programs import but use nothing of; a type each makes them exist.
namespace GHI.Usb { internal static class Namespace { } }
namespace GHI.Usb.Host { internal static class Namespace { } }
