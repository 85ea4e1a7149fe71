/*
 * Turns a relative API route into the Uri that requests use.
 */
namespace FireDB.Client.Http;

public interface IApiRequestUriResolver
{
    Uri Resolve(string relativeRoute);
}
