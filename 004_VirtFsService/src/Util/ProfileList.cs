/*
 * Reads the local machine's registry profile list and returns one entry for each subkey that holds
 * a ProfileImagePath, using the subkey name as the SID and the value as the profile path. Only
 * those two properties are filled here. GetRid turns the last dash-separated part of the SID into
 * an integer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace VirtFsService.Util;

public static class ProfileList
{
    public static List<ProfileInformation> Get()
    {
        var profileInformation = new List<ProfileInformation>();
        using var hklm = Registry.LocalMachine;
        using var profiles = hklm.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList");
        foreach (var childKeyName in profiles!.GetSubKeyNames())
        {
            using var childKey = profiles.OpenSubKey(childKeyName);
            var value = childKey?.GetValue("ProfileImagePath");
            // Subkeys that can't be opened or that lack ProfileImagePath are skipped.
            if (value == null)
            {
                continue;
            }

            profileInformation.Add(new()
            {
                UserSid = childKeyName,
                ProfilePath = value.ToString()
            });
        }

        return profileInformation;
    }

    public class ProfileInformation
    {
        public string AppVTargetPath { get; set; }
        public bool AppVTargetPathCreated { get; set; }
        public string UserSid { get; set; }
        public string UserName { get; set; }
        public string ProfilePath { get; set; }
        public string RedirectPath { get; set; }
        public string TargetPath { get; set; }
        public string SystemDrive { get; set; }

        public int GetRid()
        {
            if (string.IsNullOrEmpty(UserSid))
            {
                return 0;
            }

            // For example, "S-1-5-21-111-222-333-1001" gives 1001. A null or empty SID, or one
            // with no dash, gives 0. A last part that isn't numeric makes Convert.ToInt32 throw.
            var split = UserSid.Split('-');
            if (split.Length >= 2)
            {
                return Convert.ToInt32(split[^1]);
            }

            return 0;
        }
    }
}
