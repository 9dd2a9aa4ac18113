/*
 * Lazily creates a cached resource manager for the assembly's embedded resources and reads string
 * resources from it by enum id.
 */
namespace USB_MSC {
    using System;

    internal class Resources {

        private static System.Resources.ResourceManager manager;

        internal static System.Resources.ResourceManager ResourceManager {
            get {
                // Built on first access; later calls reuse the stored instance.
                if (manager == null) {
                    manager = new System.Resources.ResourceManager("USB_MSC.Resources", typeof(Resources).Assembly);
                }
                return manager;
            }
        }

        internal static string GetString(StringResources id) {
            // The result is cast to string, so the id must name a string resource.
            return ((string)(Microsoft.SPOT.ResourceUtility.GetObject(ResourceManager, id)));
        }

        [Serializable()]
        internal enum StringResources : short {

            String1 = 1228,
        }
    }
}
