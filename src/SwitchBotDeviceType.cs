namespace windows_webview
{
    /// <summary>
    /// SwitchBotController.ControlAsync の制御対象
    /// </summary>
    public enum SwitchBotDeviceType
    {
        Bot,
        PlugMini
    }
}
