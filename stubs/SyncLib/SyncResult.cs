// Replacement for the missing SyncLib library: the result of its asynchronous jobs.
namespace SyncLib
{
    public class SyncError
    {
        public string ErrorMessage { get; set; }
    }

    public class SyncResult<T>
    {
        public bool Success { get; set; }
        public SyncError Error { get; set; }
        public T ResultData { get; set; }

        public static SyncResult<T> Ok(T data) => new SyncResult<T> { Success = true, ResultData = data };
        public static SyncResult<T> Fail(string message) => new SyncResult<T> { Error = new SyncError { ErrorMessage = message } };
    }
}
