using System;

namespace Bradano.Meps.XPlat.IO {
    public static partial class FileStorage {
        /// <summary>
        /// Storage whose AppStorageRoot is the given personal folder, for the component ownerType.
        /// On Android the application data folder is the app's files folder for every component.
        /// </summary>
        public static IFileStorage GetInstance(Type ownerType, PersonalFolder personalFolder) {
            return Create();
        }
    }
}
