/*
 * Defines an exception with only a parameterless, messageless constructor.
 */
namespace VirtFsService.VirtualFs;

public class EmptyCollectionException : Exception
{
    public EmptyCollectionException()
    {
    }
}
