using log4net;
using System;

namespace VirtFsService.Util
{
    public class DefaultValMgr
    {
        /// <summary>
        /// Gets the default value of any type.
        /// </summary>
        /// <param name="t">Type to get default value for.</param>
        /// <returns>Default value instance.</returns>
        public static object GetDefaultValue(Type t)
        {
            if (t.IsValueType)
            {
                return Activator.CreateInstance(t);
            }
            else if (t == typeof(string))
            {
                return string.Empty;
            }
            else
            {
                return null;
            }
        }
    }
}
