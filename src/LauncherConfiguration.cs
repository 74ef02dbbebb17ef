/*
 * Holds the fixed release channel and an RSA public key in .NET XML form; the entry point passes
 * both to the launcher engine and uses the channel to name the install subfolder and the official
 * source.
 */
namespace IxlaLix.Launcher {
    static class LauncherConfiguration {
        internal const string Channel = "stable";
        internal const string PublicKey = @"<RSAKeyValue><Modulus>vu1dt93XZy6Zxwa4QHeFD5VcuuwjAYzIi0ORFVxkZZylWiDK9LC4PXVXou+sJt+VbmaZHh+uTMSL3sLTlHamtVQVLvi4O2b8LMY6rmQp2eJ9Q696hkUGkEvb8LvTzIXqB88s6/iVVPNERATRDy8QbfVeEWpk46UezlY3EjTIpJRTOrA7xivsn6E2u+vKR2QjADJAF7geXDK2S4sZSNYkA13+4QRYrLN8DcEXzedU8AoOxRPxkJAVSsYDIamUIBl56kQauN54bWirhu59xalNlA6h6pDFrdXyk5ixsBkPSt/YcFwtJEEug3ueKMLd7lxEIOvZf4f1/GTEZC2jmi90CSUZAe7JdEkzlPqu7A3IpHxf/RnRLtJUWn2GJWc2LV4+ioFTtVmiw6ofl8lYF/DAW6xkBCfd/nPvAHgpHks0iuvJQLNtj+4nGD1r13gzRrANJ4zvvE0adDtJ2XNf1KgNiKEUuEPYxUYSTFrz6Fg6TEiSkaw0vfrhiMBMcmA53cwX</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
