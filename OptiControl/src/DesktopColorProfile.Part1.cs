/*
 * Holds desktop colour settings whose setters accept any integer, so only an explicit Validate
 * call rejects out-of-range values.
 */
using System;

namespace OptiControl
{
    public sealed class DesktopColorProfile
    {
        public int Warmth { get; set; } = 0;

        public void Validate()
        {
            // Bounds are inclusive, so a saturation of 200 passes but 201 throws, and the default
            // values pass.
            if (Saturation is < 0 or > 200 || Warmth is < -100 or > 100 || Brightness is < 50 or > 150)
            {
                throw new ArgumentException("Parametry profilu koloru poza zakresem.");
            }
        }

        public int Saturation { get; set; } = 100;

        public int Brightness { get; set; } = 100;
    }
}
