/*
 * Converts shortcuts field by field between the lnk library's WinLink and the package model's
 * PackageLink, in both directions, singly or as lists. Hotkeys are not carried over; each
 * conversion writes 0 or "0". The window style goes through TranslateWindowStyle, and a missing
 * enum value becomes 0. The list forms return null for a null list and drop duplicates using each
 * type's default equality. Only the PackageLink direction also filters out nulls.
 */
using System.Collections.Generic;
using System.Linq;
using obdetia_model;
using lnk;
using garretec.log;

namespace britenex.Internal;

internal static class LnkUtil
{
	public static PackageLink? ToPackageLink(WinLink winLink)
	{
		Log.MethodParams(winLink);
		if (winLink == null)
		{
			return null;
		}
		return new PackageLink
		{
			Location = winLink.File,
			Target = winLink.Target,
			Arguments = winLink.Arguments,
			Description = winLink.Description,
			Hotkey = 0,
			IconIndex = winLink.IconIndex,
			IconLocation = winLink.IconLocation,
			ShowCommand = TranslateWindowStyle.ToInt(winLink.WindowStyle),
			WorkingDirectory = winLink.WorkingDirectory
		};
	}

	public static WinLink? ToWinLink(PackageLink xmlLink)
	{
		Log.MethodParams(xmlLink);
		if (xmlLink == null)
		{
			return null;
		}
		return new WinLink
		{
			File = xmlLink.Location,
			Target = xmlLink.Target,
			Arguments = xmlLink.Arguments,
			Description = xmlLink.Description,
			HotKey = "0",
			IconIndex = xmlLink.IconIndex,
			IconLocation = xmlLink.IconLocation,
			WindowStyle = TranslateWindowStyle.ToEnum(xmlLink.ShowCommand) ?? 0,
			WorkingDirectory = xmlLink.WorkingDirectory
		};
	}

	public static List<PackageLink?>? ToPackageLink(List<WinLink>? lnkLinks)
	{
		if (lnkLinks == null)
		{
			return null;
		}
		return (from x in lnkLinks.Select(ToPackageLink)
			where x != null
			select x).Distinct()
			.ToList();
	}

	public static List<WinLink?>? ToWinLink(List<PackageLink>? xmlLinks)
	{
		if (xmlLinks == null)
		{
			return null;
		}
		var distinct = xmlLinks.Select(ToWinLink).Distinct();
		return distinct.ToList();
	}
}
