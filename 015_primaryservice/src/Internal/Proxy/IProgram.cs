/*
 * Exposes the program's Mock flag to code that depends on this interface.
 */
namespace primary_service.Internal.Proxy;

public interface IProgram
{
    bool Mock { get; }
}
