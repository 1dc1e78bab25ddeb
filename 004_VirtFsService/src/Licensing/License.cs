/*
 * Holds license details: organization and contact data, validity, product and mode, user limits,
 * machine and concurrent flags, activation code, signature and raw text.
 * CompareNamedMachineConcurrent matches licenses by their two flags only. ToString joins selected
 * fields into one string, and GenerateBlankLicense fills placeholder labels.
 */
using System;
using log4net;
namespace VirtFsService.Licensing;

public class License : ILicense
{
    public string Organization { get; set; }
    public string ContactName { get; set; }
    public string ContactEmail { get; set; }
    public string ContactNumber { get; set; }
    public string ValidUntil { get; set; }
    public string LicenseType { get; set; }  
    public int MaxUsers { get; set; }

    public LicenseProductType ProductType { get; set; }
    public bool IsMachine { get; set; }
    public bool IsConcurrent { get; set; }
    
    public string ActivationCode { get; set; }
    public string Expires { get; set; }
    public string Signature { get; set; }
    public string RawLicense { get; set; }
    
    public LicenseModeType Mode { get; set; }

    public string Id { get; set; }
    public bool IsProUEnabled { get; set; }

    /// <summary>
    /// Only IsConcurrent and IsMachine are compared, so product, limits and dates are ignored. A
    /// null license throws.
    /// </summary>
    public bool CompareNamedMachineConcurrent(ILicense license)
    {
        if (license.IsConcurrent != IsConcurrent)
        {
            return false;
        }

        if (license.IsMachine != IsMachine)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Concatenates fields with no separators, so different field values can produce the same
    /// string. Example: MaxUsers 25 with IsMachine true and IsConcurrent false contributes 25YesNo.
    /// Signature, Expires, RawLicense, Mode, Id and IsProUEnabled are left out, and an unlisted
    /// ProductType adds nothing.
    /// </summary>
    public override string ToString()
    {
        var product_type = ProductType switch
        {
            LicenseProductType.FlexApp => "DIA",
            LicenseProductType.ProU => "ProfileUnity",
            LicenseProductType.ProUFlexApp => "ProfileUnity+DIA",
            LicenseProductType.FlexappOne => "FlexAppOne",
            _ => string.Empty
        };

        var mc_stat = IsMachine ? "Yes" : "No";

        var conc_stat = IsConcurrent ? "Yes" : "No";

        return Organization + ContactName + ContactEmail + ContactNumber + ValidUntil + LicenseType + product_type +
               MaxUsers + mc_stat + conc_stat +  ActivationCode ;
    }

    /// <summary>
    /// Every text field gets a placeholder label except Expires, RawLicense and Id, which stay
    /// null. ProductType is ProU, Mode is Legacy and MaxUsers is 0.
    /// </summary>
    public static License GenerateBlankLicense()
    {
        return new License()
        {
            Organization = "Organization",
            ContactName = "Contact Name",
            ContactEmail = "Contact Email",
            ContactNumber = "Contact Number",
            ValidUntil = "Valid Until",
            ProductType = LicenseProductType.ProU,
            MaxUsers = 0,
            IsMachine = false,
            IsConcurrent = false,
            LicenseType = "License Type",
            Mode = LicenseModeType.Legacy,
            ActivationCode = "Activation Code",
            Signature = "Signature"
        };
    }
}
