namespace EasyAnalyzerGateway.ClientNotifications.Tray
{
    /// <summary>
    /// Состояние связи с сервером для значка в трее.
    /// </summary>
    public enum ClientNotificationTrayServerStatus
    {
        Unknown,
        Online,
        Offline
    }
}
