/*
 * Declares an empty class in the tool's namespace; it has no members or behavior.
 */
namespace MachineOptimizationTool
{
    class EvtetoTemplate
    {
    }
}
