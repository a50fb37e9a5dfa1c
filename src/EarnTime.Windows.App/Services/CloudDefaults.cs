namespace EarnTime.Windows.App.Services;

/// <summary>
/// Публичные параметры подключения к облаку (Supabase).
/// ВНИМАНИЕ: НИКОГДА не вставляй сюда secret/service_role-ключ —
/// он не должен попадать в клиентский код.
/// </summary>
public static class CloudDefaults
{
    /// <summary>
    /// Const values are inlined into callers at compile time. Changing them requires rebuilding
    /// every user.
    /// </summary>
    public const string SupabaseUrl = "https://cloud-backend.example";
    public const string SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY";
}
