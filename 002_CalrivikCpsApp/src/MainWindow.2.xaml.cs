namespace Calrivik.Cps.App;

/// <summary>
/// A page that can rebuild its content from the current session.
/// </summary>
public interface IPage
{
    void Refresh();
}

public enum MessageKind
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Question = 3
}
