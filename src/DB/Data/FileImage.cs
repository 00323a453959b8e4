namespace LorraRex.DB.Data
{
    /// <summary>
    /// The size a file's thumbnail takes when its JSON gives none (the size a message's image starts with).
    /// </summary>
    public static class FileImage
    {
        public const int DEFAULT_THUMBNAIL_WIDTH = 180;
        public const int DEFAULT_THUMBNAIL_HEIGHT = 250;
    }
}
