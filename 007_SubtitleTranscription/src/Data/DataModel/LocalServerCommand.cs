namespace SubtitleTranscription.Data.DataModel
{
    /// <summary>
    /// 本地服务（命名管道）接收的命令：主程序（控制中心）通过它关闭实时字幕
    /// </summary>
    public static class LocalServerCommand
    {
        /// <summary>
        /// 本地服务的管道名
        /// </summary>
        public const string PipeName = "SubtitleTranscriptionLocalServer";

        /// <summary>
        /// 停止采集并退出程序
        /// </summary>
        public const string Exit = "Exit";
    }
}
