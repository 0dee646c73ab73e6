/*
 * A generic response that carries the original request and typed result data, with success tracked
 * through the error text.
 */
namespace RALMEFEN.Jallatix.Devices.DeviceAgent
{
    public class Df3Response<T1, T2> : RALMEFEN.DeviceAgent.Common.IResponse<T1>
    {
        private string _error;

        public bool IsSuccess { get; set; }

        public string Error
        {
            get => _error;
            // Setting Error also sets IsSuccess: null or empty text means success, any other text
            // means failure.
            set
            {
                _error = value;
                IsSuccess = string.IsNullOrEmpty( value );
            }
        }
        public string UserId { get; set; } 
        public long ChangedOn { get; set; }
        public T1 Request { get; set; }
        public T2 ResponseData { get; set; }
    }
}
