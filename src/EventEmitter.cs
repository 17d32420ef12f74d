namespace IxtaLio
{
    /// <summary>
    /// Session event sink. Program.Main hands each session one that tags every event with the
    /// session id and writes it to stdout as a JSON line.
    /// </summary>
    public delegate void EventEmitter(string evt, object data);
}
