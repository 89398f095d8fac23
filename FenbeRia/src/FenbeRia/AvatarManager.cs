namespace FenbeRia
{
    public class AvatarManager
    {
        private static readonly AvatarManager instance = new AvatarManager();
        public static AvatarManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Base64 PNG shown for a device without an avatar; a blank 1x1 placeholder.
        /// </summary>
        public string DefaultAndroidAvatar
        {
            get { return "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII="; }
        }
    }
}
