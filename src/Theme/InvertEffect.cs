/*
 * Applies a pixel shader effect whose compiled bytecode is embedded as base64. The bytecode is
 * decoded once into a PixelShader that every instance shares, and the Input brush is wired to the
 * shader's first sampler.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace Launcher.Theme
{
    public class InvertEffect : ShaderEffect
    {
        /// <summary>
        /// Convert.FromBase64String ignores the line breaks inside this verbatim string, so
        /// splitting the string across lines does not corrupt the decoded bytes.
        /// </summary>
        private const string _kshaderAsBase64 =
@"AAL///7/IQBDVEFCHAAAAE8AAAAAAv//AQAAABwAAAAAAQAASAAAADAAAAADAAAAAQACADgAAAAAAA
AAaW5wdXQAq6sEAAwAAQABAAEAAAAAAAAAcHNfMl8wAE1pY3Jvc29mdCAoUikgSExTTCBTaGFkZXIgQ2
9tcGlsZXIgOS4yNC45NTAuMjY1NgBRAAAFAAAPoAAAgD8AAAAAAAAAAAAAAAAfAAACAAAAgAAAA7AfAA
ACAAAAkAAID6BCAAADAAAPgAAA5LAACOSgAgAAAwEAB4AAAOSBAAAAoAUAAAMAAAeAAAD/gAEA5IABAA
ACAAgPgAAA5ID//wAA";
        private static readonly PixelShader _shader = new PixelShader();

        public static readonly DependencyProperty InputProperty = 
            RegisterPixelShaderSamplerProperty("Input", typeof(InvertEffect), 0);

        /// <summary>
        /// The static constructor runs before the first instance is created, so the shared shader
        /// already has its stream source when a constructor assigns it.
        /// </summary>
        static InvertEffect()
        {
            _shader.SetStreamSource(
                new System.IO.MemoryStream(
                    Convert.FromBase64String(_kshaderAsBase64)));
        }

        public InvertEffect()
        {
            PixelShader = _shader;
            // Pushes the current Input value to sampler register 0 so the shader has its input
            // from the start.
            UpdateShaderValue(InputProperty);
        }

        public System.Windows.Media.Brush Input
        {
            get => (System.Windows.Media.Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }
    }
}
