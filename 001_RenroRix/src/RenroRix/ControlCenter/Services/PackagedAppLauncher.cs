/*
 * Launches a packaged app by its package family name and returns a PackagedAppLaunchResult instead
 * of throwing for the usual failure cases. Launch first lists the family's package full names with
 * a two-call Win32 query. It then resolves each package's install folder, reads that package's
 * AppxManifest.xml through PackagedAppManifest.TryRead and keeps each package that has a matching
 * application as a candidate. The candidate with the highest manifest version is built into a
 * "family!applicationId" id and passed to Activate, which starts it through the COM application
 * activation manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RenroRix.ControlCenter.Services;

/// <summary>
/// Activates the newest installed version of a packaged application, preferring a given application id or executable.
/// </summary>
internal sealed class PackagedAppLauncher
{
    /// <summary>
    /// CLSID that Activate passes to Type.GetTypeFromCLSID to create the activation manager object.
    /// </summary>
    private static readonly Guid ApplicationActivationManagerClsid = new("45BA127D-10A8-46EA-8AB7-56EA9078943C");
    /// <summary>
    /// Filter value passed unchanged to both FindPackagesByPackageFamily calls.
    /// </summary>
    private const uint PackageFilterHead = 0x00000010;
    private const int ErrorSuccess = 0;
    /// <summary>
    /// Returned by the sizing calls to mean "allocate this much and call again", so it is expected
    /// rather than a failure.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// This code and AppModelErrorNoPackage are turned into an empty package list with success, so
    /// Launch reports NotInstalled rather than NativeApiFailed.
    /// </summary>
    private const int ErrorNotFound = 1168;
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// Called first with null buffers to learn the count and the buffer length in characters, then
    /// again with buffers of those sizes.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int FindPackagesByPackageFamily(
        string packageFamilyName,
        uint packageFilters,
        ref uint count,
        IntPtr packageFullNames,
        ref uint bufferLength,
        IntPtr buffer,
        IntPtr packageProperties);

    /// <summary>
    /// Called first with a null builder to learn the path length, then with a builder of that
    /// capacity.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagePathByFullName(
        string packageFullName,
        ref uint pathLength,
        StringBuilder? path);

    /// <summary>
    /// Preferred id and executable are handed to the manifest reader, which tries the id first,
    /// then the executable, then a lone application.
    /// </summary>
    internal PackagedAppLaunchResult Launch(
        string packageFamilyName,
        string? preferredApplicationId = null,
        string? preferredExecutable = null)
    {
        // A blank family name fails as NotInstalled with error 0 before any native call is made.
        if (string.IsNullOrWhiteSpace(packageFamilyName))
        {
            return new PackagedAppLaunchResult(
                false,
                PackagedAppLaunchFailure.NotInstalled,
                null,
                0,
                0);
        }

        PackageEnumerationResult packages = FindPackageFullNames(packageFamilyName);
        if (packages.NativeError != ErrorSuccess)
        {
            return new PackagedAppLaunchResult(
                false,
                PackagedAppLaunchFailure.NativeApiFailed,
                null,
                0,
                packages.NativeError);
        }

        if (packages.PackageFullNames.Count == 0)
        {
            return new PackagedAppLaunchResult(
                false,
                PackagedAppLaunchFailure.NotInstalled,
                null,
                0,
                0);
        }

        List<PackagedApplicationCandidate> candidates = [];
        int lastNativeError = ErrorSuccess;
        // A package whose path can't be resolved is skipped and its code is kept, but only the
        // last such code survives. A package whose manifest has no matching application is skipped
        // without touching lastNativeError.
        foreach (string packageFullName in packages.PackageFullNames)
        {
            if (!TryGetPackagePath(packageFullName, out string packagePath, out int nativeError))
            {
                lastNativeError = nativeError;
                continue;
            }

            if (PackagedAppManifest.TryRead(
                    Path.Combine(packagePath, "AppxManifest.xml"),
                    preferredApplicationId,
                    preferredExecutable,
                    out PackagedAppManifestInfo manifest))
            {
                // For example, family "Sample.App_xyz" and application id "Main" give the id
                // "Sample.App_xyz!Main".
                candidates.Add(new PackagedApplicationCandidate(
                    manifest.Version,
                    $"{packageFamilyName}!{manifest.ApplicationId}"));
            }
        }

        // With no candidates, a remembered path-lookup error gives DeploymentUnavailable with that
        // code. Otherwise the packages existed but no manifest matched, which is reported as
        // NotInstalled.
        if (candidates.Count == 0)
        {
            return new PackagedAppLaunchResult(
                false,
                lastNativeError == ErrorSuccess
                    ? PackagedAppLaunchFailure.NotInstalled
                    : PackagedAppLaunchFailure.DeploymentUnavailable,
                null,
                0,
                lastNativeError);
        }

        PackagedApplicationCandidate selected = candidates
            .OrderByDescending(item => item.Version)
            .First();
        return Activate(selected.AppUserModelId);
    }

    /// <summary>
    /// Makes at most two sizing and fill rounds. A second round is needed only when the list grows
    /// between the two calls; otherwise it ends with ErrorInsufficientBuffer.
    /// </summary>
    private static PackageEnumerationResult FindPackageFullNames(string packageFamilyName)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            uint count = 0;
            uint bufferLength = 0;
            int result = FindPackagesByPackageFamily(
                packageFamilyName,
                PackageFilterHead,
                ref count,
                IntPtr.Zero,
                ref bufferLength,
                IntPtr.Zero,
                IntPtr.Zero);
            if ((result == ErrorSuccess && count == 0) ||
                result is ErrorNotFound or AppModelErrorNoPackage)
            {
                return new PackageEnumerationResult(Array.Empty<string>(), ErrorSuccess);
            }

            // Success with nonzero sizes, any other error, or a zero size is returned as-is.
            // Launch reports a nonzero code as NativeApiFailed.
            if (result != ErrorInsufficientBuffer || count == 0 || bufferLength == 0)
            {
                return new PackageEnumerationResult(Array.Empty<string>(), result);
            }

            IntPtr namesPointer = IntPtr.Zero;
            IntPtr namesBuffer = IntPtr.Zero;
            try
            {
                // checked makes an oversized count or length throw OverflowException rather than
                // allocate a wrapped size. The length is in UTF-16 characters, hence sizeof(char).
                checked
                {
                    namesPointer = Marshal.AllocHGlobal((int)count * IntPtr.Size);
                    namesBuffer = Marshal.AllocHGlobal((int)bufferLength * sizeof(char));
                }

                // Copies are passed by ref because the call rewrites them; the allocation sizes
                // stay in count and bufferLength.
                uint actualCount = count;
                uint actualBufferLength = bufferLength;
                result = FindPackagesByPackageFamily(
                    packageFamilyName,
                    PackageFilterHead,
                    ref actualCount,
                    namesPointer,
                    ref actualBufferLength,
                    namesBuffer,
                    IntPtr.Zero);
                // The family grew between the calls. continue frees these buffers in finally, then
                // sizes them again.
                if (result == ErrorInsufficientBuffer)
                {
                    continue;
                }

                if (result != ErrorSuccess)
                {
                    return new PackageEnumerationResult(Array.Empty<string>(), result);
                }

                // namesPointer holds actualCount pointers into namesBuffer, each read at index *
                // IntPtr.Size (index 2 on 64-bit reads offset 16). Blank names are dropped.
                List<string> names = new(checked((int)actualCount));
                for (int index = 0; index < actualCount; index++)
                {
                    IntPtr namePointer = checked(namesPointer + index * IntPtr.Size);
                    string? packageFullName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(namePointer));
                    if (!string.IsNullOrWhiteSpace(packageFullName))
                    {
                        names.Add(packageFullName);
                    }
                }

                return new PackageEnumerationResult(names, ErrorSuccess);
            }
            finally
            {
                // finally also runs on continue, so each round frees its own buffers before the
                // next round allocates.
                if (namesPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(namesPointer);
                }
                if (namesBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(namesBuffer);
                }
            }
        }

        return new PackageEnumerationResult(Array.Empty<string>(), ErrorInsufficientBuffer);
    }

    /// <summary>
    /// Returns false with nativeError set to the code of the last call made. That code is
    /// ErrorSuccess when the path came back blank or the sizing call succeeded with length 0.
    /// </summary>
    private static bool TryGetPackagePath(
        string packageFullName,
        out string packagePath,
        out int nativeError)
    {
        packagePath = string.Empty;
        uint length = 0;
        nativeError = GetPackagePathByFullName(packageFullName, ref length, null);
        if (nativeError != ErrorInsufficientBuffer || length == 0)
        {
            return false;
        }

        StringBuilder buffer = new(checked((int)length));
        nativeError = GetPackagePathByFullName(packageFullName, ref length, buffer);
        if (nativeError != ErrorSuccess)
        {
            return false;
        }

        packagePath = buffer.ToString();
        return !string.IsNullOrWhiteSpace(packagePath);
    }

    /// <summary>
    /// Any HRESULT ≥ 0 counts as success and yields the process id. A negative HRESULT, or an
    /// exception, becomes ActivationFailed carrying that HRESULT.
    /// </summary>
    private static PackagedAppLaunchResult Activate(string appUserModelId)
    {
        object? manager = null;
        try
        {
            Type type = Type.GetTypeFromCLSID(ApplicationActivationManagerClsid, throwOnError: true)!;
            manager = Activator.CreateInstance(type);
            // If the created object doesn't expose the interface, the result is ActivationFailed
            // with error 0.
            if (manager is not IApplicationActivationManager activationManager)
            {
                return new PackagedAppLaunchResult(
                    false,
                    PackagedAppLaunchFailure.ActivationFailed,
                    appUserModelId,
                    0,
                    0);
            }

            int hresult = activationManager.ActivateApplication(
                appUserModelId,
                arguments: null,
                ActivateOptions.NoErrorUi,
                out uint processId);
            return hresult >= 0
                ? new PackagedAppLaunchResult(
                    true,
                    PackagedAppLaunchFailure.None,
                    appUserModelId,
                    processId,
                    0)
                : new PackagedAppLaunchResult(
                    false,
                    PackagedAppLaunchFailure.ActivationFailed,
                    appUserModelId,
                    0,
                    hresult);
        }
        catch (COMException ex)
        {
            return new PackagedAppLaunchResult(
                false,
                PackagedAppLaunchFailure.ActivationFailed,
                appUserModelId,
                0,
                ex.HResult);
        }
        catch (Exception ex)
        {
            return new PackagedAppLaunchResult(
                false,
                PackagedAppLaunchFailure.ActivationFailed,
                appUserModelId,
                0,
                ex.HResult);
        }
        finally
        {
            // Releases the COM object even on failure. Errors from the release are swallowed so
            // they can't replace the result already being returned.
            try
            {
                if (manager is not null && Marshal.IsComObject(manager))
                {
                    Marshal.FinalReleaseComObject(manager);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Bit flags for ActivateApplication. Only NoErrorUi is used, which keeps the system from
    /// showing its own error dialog.
    /// </summary>
    [Flags]
    private enum ActivateOptions
    {
        None = 0x00000000,
        DesignMode = 0x00000001,
        NoErrorUi = 0x00000002,
        NoSplashScreen = 0x00000004,
    }

    /// <summary>
    /// PreserveSig makes failures come back as the returned HRESULT instead of exceptions. Member
    /// order must match the COM vtable.
    /// </summary>
    [ComImport]
    [Guid("2e941141-7f97-4756-ba1d-9decde894a3d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        [PreserveSig]
        int ActivateApplication(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string? arguments,
            ActivateOptions options,
            out uint processId);
    }

    /// <summary>
    /// An empty list with ErrorSuccess means the family has no packages.
    /// </summary>
    private readonly record struct PackageEnumerationResult(
        IReadOnlyList<string> PackageFullNames,
        int NativeError);

    private readonly record struct PackagedApplicationCandidate(
        Version Version,
        string AppUserModelId);
}
