/*
 * Carries an activation's outcome; Message is assigned only when Successful is false.
 */
namespace KxLicensing.Client
{
    public sealed class ActivationResponse
    {
        public bool Successful { get; set; }
        public string Message { get; set; }
    }
}
