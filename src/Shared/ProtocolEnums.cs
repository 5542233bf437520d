namespace LorviNex.Shared
{
    /// <summary>
    /// First byte of every packet. Values are fixed on the wire, so new members go at the end.
    /// </summary>
    public enum PacketType : byte
    {
        Ping = 1,
        Pong,
        ClientRegister,
        ClientRegistered,
        ClientUpdateInfo,
        ErrorNotice,
        ConnectRequest,
        IncomingConsentRequest,
        ConsentResponse,
        SessionEstablished,
        SessionRejected,
        SessionEnded,
        RequestElevation,
        ClientElevatingNotice,
        MonitorList,
        SelectMonitor,
        QualitySettings,
        RequestKeyFrame,
        ScreenFrame,
        FrameAck,
        MouseMove,
        MouseButton,
        MouseWheel,
        KeyEvent,
        UnicodeChar,
        SpecialAction,
        ClipboardText,
        ChatMessage,
        FileTransferOffer,
        FileTransferResponse,
        FileTransferChunk,
        FileTransferAck,
        FileTransferComplete,
        FileTransferCancel
    }

    public enum QualityPreset : byte
    {
        Low,
        Medium,
        High
    }

    public enum MouseButtonKind : byte
    {
        Left,
        Right,
        Middle
    }

    /// <summary>
    /// Key chords the client performs on the technician's request.
    /// </summary>
    public enum SpecialActionKind : byte
    {
        WindowsKey = 1,
        AltTab,
        TaskManager
    }
}
