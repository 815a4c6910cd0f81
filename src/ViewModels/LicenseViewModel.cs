/*
 * Backs the license dialog. The constructor sets IsLicensed from whether a stored license exists.
 * ValidateAndActivate trims the entered key, checks it with LicenseValidator and saves a
 * LicenseInfo when it passes. Deactivate clears the stored license and resets the dialog fields.
 * Messages for the view go into ValidationError.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MonoMate.Models;
using MonoMate.Services;

namespace MonoMate.ViewModels;

/// <summary>
/// ViewModel for the license dialog.
/// </summary>
public partial class LicenseViewModel : ObservableObject
{
    [ObservableProperty]
    private string _licenseKeyInput = "";

    [ObservableProperty]
    private string? _validationError;

    [ObservableProperty]
    private bool _isLicensed;

    [ObservableProperty]
    private bool _isValidating;

    public string PurchaseUrl => "https://purchase.example";

    public LicenseViewModel()
    {
        // IsLicensed depends only on whether Load returns a non-null record.
        IsLicensed = LicenseInfo.Load() != null;
    }

    [RelayCommand]
    private void ValidateAndActivate()
    {
        ValidationError = null;
        IsValidating = true;

        // Trimming means a key pasted with spaces still matches, and the trimmed form is what gets
        // saved; an input of only spaces becomes empty and is rejected below.
        var key = LicenseKeyInput.Trim();
        
        if (string.IsNullOrEmpty(key))
        {
            ValidationError = "Please enter a license key";
            // The early return skips the reset at the end of the method, so the busy flag is
            // cleared here.
            IsValidating = false;
            return;
        }

        if (LicenseValidator.Validate(key))
        {
            var info = new LicenseInfo
            {
                LicenseKey = key,
                ActivatedDate = DateTime.UtcNow
            };
            // The record is saved before IsLicensed is set.
            info.Save();
            
            IsLicensed = true;
            ValidationError = null;
        }
        else
        {
            ValidationError = "Invalid license key. Please check and try again.";
        }

        IsValidating = false;
    }

    [RelayCommand]
    private void OpenPurchasePage()
    {
        // UseShellExecute must be true so the URL opens through the shell's default handler rather
        // than being started as a program file.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PurchaseUrl)
        {
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void Deactivate()
    {
        LicenseInfo.Clear();
        IsLicensed = false;
        LicenseKeyInput = "";
        ValidationError = null;
    }
}
