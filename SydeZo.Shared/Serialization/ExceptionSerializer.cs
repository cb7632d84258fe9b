/*
 * Turns an exception into an anonymous object tagged "Exception" that carries its type name,
 * message and full ToString text.
 */
namespace SydeZo.Shared.Serialization;

public static class ExceptionSerializer
{
    public static object ToStructuredEvent(Exception ex)
        => new {
            Type = "Exception",
            Exception = ex.GetType().FullName,
            ex.Message,
            FullStackTrace = ex.ToString()
        };
}
