/*
 * Supplies fixed identifiers for the Paytrail payment plugin; the file name and log prefix are
 * built from other properties, so they change when those change.
 */
using System;

namespace MelveVo.Plugin.Payments.PaytrailPayment;

public static class PluginLog
{
    public const int ReleaseVersion = 100; //1.00

    public static string SystemName { get { return "MelveVo.PaytrailPayment"; } }
    public static string AssemblyName { get { return "MelveVo.Plugin.Payments.PaytrailPayment"; } }
    public static string AssemblyFileName { get { return $"{AssemblyName}.dll"; } }
    public static string FolderName { get { return "Payments.PaytrailPayment"; } }
    /// <summary>
    /// Folder is a separate literal rather than built from FolderName, so renaming one means
    /// editing the other to keep them matching.
    /// </summary>
    public static string Folder { get { return "~/Plugins/Payments.PaytrailPayment/"; } }
    public static string LogName { get { return $"[{SystemName}]"; } }

    public static DateTime NopCommerceReleaseDate { get { return new DateTime(2026, 10, 27); } }
}
