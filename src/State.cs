/// <summary>
/// Four status values: no club, ok, busy and error.
/// </summary>
enum State
{
    NoClub,
    Ok,
    Busy,
    Error,
}
