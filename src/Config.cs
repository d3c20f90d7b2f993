/// <summary>
/// Fixed backend address, key and callback port constants.
/// </summary>
static class Config
{
    public const string SupabaseUrl = "https://backend.example";
    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    public const int CallbackPort = 47321;
}
