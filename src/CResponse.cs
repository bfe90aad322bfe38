/*
 * Declares an empty internal class with no state beyond a default constructor.
 */
namespace PanelAssignment
{
    internal class CResponse
    {
        public CResponse()
        {
        }
    }
}
