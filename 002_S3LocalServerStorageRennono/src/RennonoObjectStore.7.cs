namespace S3LocalServer.Storage.Rennono;

public sealed partial class RennonoObjectStore : IObjectStore
{
}
