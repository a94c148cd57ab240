/*
 * Declares an empty internal class whose only member is a parameterless constructor.
 */
namespace Microsoft.VisualBasic
{
    internal class Interaction
    {
        public Interaction()
        {
        }
    }
}
