/*
 * Holds a version string and a product name that the constructor sets to a fixed default.
 */
using System;

namespace VirtFsService.Model
{
    public class VersionInfoModel
    {
        public VersionInfoModel()
        {
            ProductName = "Flexapp";
        } 
        
        public string ProductName { get; set; }
        public string Version { get; set; }

    }
}
