/*
 * Decides at startup whether this machine's device ID has a licence row, and registers the device
 * with an email. Both methods use CurrentDeviceId, fixed when the service is built. Each turns
 * every exception into a result with IsValid or Success false and a prefixed message. A found row
 * also records an access before the status is returned.
 */
using System;
using System.Threading.Tasks;

namespace ixmevel.Services
{
    public class LicenseStatus
    {
        public bool IsValid { get; set; }
        public bool IsRegistered { get; set; }
        public string ErrorMessage { get; set; } = "";
    }

    public class RegistrationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
    }

    public class LicenseVerificationService
    {
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// Hashed from machine values, so every instance on the same machine gets the same ID.
        /// </summary>
        public string CurrentDeviceId { get; } = DeviceIdGenerator.GenerateDeviceId();

        public async Task<LicenseStatus> VerifyLicenseAsync()
        {
            // Every failure becomes a status: an exception here would drop App.OnStartup into its
            // catch, which opens the main window without a licence.
            try
            {
                var registrationInfo = await _databaseService.GetDeviceRegistrationInfoAsync(CurrentDeviceId);
                if (registrationInfo == null)
                {
                    // The lookup worked but no row exists: the status is valid, yet the device
                    // still needs RegisterDeviceAsync.
                    return new LicenseStatus { IsValid = true, IsRegistered = false };
                }

                // A failure here still lands in the catch, giving IsValid false even though the
                // row was found.
                await _databaseService.RecordAccessAsync(CurrentDeviceId);
                return new LicenseStatus { IsValid = true, IsRegistered = true };
            }
            catch (Exception ex)
            {
                return new LicenseStatus
                {
                    IsValid = false,
                    IsRegistered = false,
                    ErrorMessage = $"Unable to verify the license: {ex.Message}"
                };
            }
        }

        public async Task<RegistrationResult> RegisterDeviceAsync(string email)
        {
            try
            {
                await _databaseService.RegisterDeviceAsync(CurrentDeviceId, DeviceIdGenerator.GetDeviceName(), email);
                return new RegistrationResult { Success = true };
            }
            catch (Exception ex)
            {
                return new RegistrationResult { Success = false, ErrorMessage = $"Registration failed: {ex.Message}" };
            }
        }
    }
}
