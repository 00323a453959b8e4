namespace LorraRex.Util
{
    /// <summary>
    /// Members carry implicit values from zero in declaration order, so inserting one renumbers
    /// every later member.
    /// </summary>
    enum FileType
    {
        //大图缩略图
        ImageThumb,
        //大图
        Image,
        //视频缩略图
        VideoThumb,
        //视频
        Video,
        //文件
        File,
        //语音消息
        Voice,
        //GIF图片
        GifImage
    }
}
