/*
 * Declares Tools, an empty class whose constructor does nothing.
 */
using DBUtility;

namespace BLL.yfSI
{
    public class Tools
    {
        public Tools()
        { }
    }
}
