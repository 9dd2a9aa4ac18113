/*
 * Keeps the profile number and mission state across resets: Save writes each as a named flash
 * configuration entry, and Load reads them back into SV.
 */
using System;
using GHI.Processor;
using SWModules;

namespace HWModules {
    public static class ConfigurationMemory {
        /// <summary>
        /// Saves static variables to flash before reset. Must be manually called.
        /// </summary>
        public static void Save() {
            // The stored value is one past the current profile, so ProfileNum 4 is saved as 5 and
            // Load resumes at 5.
            Configuration.WriteEntry("ProfileNum", BitConverter.GetBytes(SV.ProfileNum+1));
            // Stored as two bytes to match the ToUInt16 read in Load.
            Configuration.WriteEntry("LastState", BitConverter.GetBytes((UInt16)SV.CurrentState));
        }

        /// <summary>
        /// Loads static variables from flash if first initialization.
        /// </summary>
        public static void Load() {
            try {
                byte[] profArray = Configuration.ReadEntry("ProfileNum");
                byte[] stateArray = Configuration.ReadEntry("LastState");

                // If either entry is missing, both values stay unchanged.
                if(profArray == null || stateArray == null) {
                    EngrLogger.Comment("Unable to load last profile number mission state");
                    return;
                }

                SV.ProfileNum = BitConverter.ToInt32(profArray, 0);
                SV.CurrentState = (SWModules.CPFStates) BitConverter.ToUInt16(stateArray, 0);
            } catch(ArgumentNullException) {
                EngrLogger.Comment("Unable to load last profile number mission state");
            }
        }
    }
}
