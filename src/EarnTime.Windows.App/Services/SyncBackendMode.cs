namespace EarnTime.Windows.App.Services;

/// <summary>
/// Selects how data syncs with the paired phone. Each member's comment states what it needs.
/// </summary>
public enum SyncBackendMode
{
    LocalServer,    // по локальной сети
    SupabaseCloud   // через интернет; требует SupabaseUrl и SupabaseAnonKey
}
