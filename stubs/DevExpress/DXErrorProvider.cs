// Stands in for DevExpress's DXErrorProvider (DevExpress.XtraEditors): the error-info interface a bound object implements.
namespace DevExpress.XtraEditors.DXErrorProvider
{
    public enum ErrorType
    {
        Warning,
        Critical
    }

    public class ErrorInfo
    {
        public ErrorType ErrorType { get; set; }

        public string ErrorText { get; set; }
    }

    public interface IDXDataErrorInfo
    {
        void GetPropertyError(string propertyName, ErrorInfo info);

        void GetError(ErrorInfo info);
    }
}
