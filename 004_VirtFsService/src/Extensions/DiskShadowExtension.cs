/*
 * Gives any IDiskShadow a NewId extension returning a fresh random GUID string, ignoring the
 * instance.
 */
using System;
using VirtFsService.VirtualFs.DiskShadow;

namespace VirtFsService.Extensions
{
    public static class DiskShadowExtension
    {
        public static string NewId(this IDiskShadow diskShadow)
        {
            return Guid.NewGuid().ToString();
        }        
    }
}
