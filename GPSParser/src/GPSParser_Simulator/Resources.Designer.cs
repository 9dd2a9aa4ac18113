namespace GPSParser_Simulator {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        
        private static System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///    Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if ((Resources.resourceMan == null)) {
                    Resources.resourceMan = new System.Resources.ResourceManager("GPSParser_Simulator.Resources", typeof(Resources).Assembly);
                }
                return Resources.resourceMan;
            }
        }
        
        /// <summary>
        ///   Returns the resource string for this resource id
        /// </summary>
        internal static System.String GetString(Resources.StringResources id) {
            return ((System.String)(Microsoft.SPOT.ResourceUtility.GetObject(Resources.ResourceManager, id)));
        }
        
        /// <summary>
        ///   This enumeration includes an entry for each string resource defined in Resources.restext
        /// </summary>
        [System.Serializable()]
        internal enum StringResources : short {
            
            String1 = 1228,
        }
    }
}
