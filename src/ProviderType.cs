/// <summary>
/// Account origins, read as one byte by LoginHandler, with Guest at 0.
/// </summary>
public enum ProviderType : byte
{
    Guest, Auto, Register, Login, Facebook, Apple, Google
}
