/*
 * Wraps a compiled pixel shader as a WPF effect. The constructor loads the shader from an embedded
 * resource and pushes both properties once, so the GPU gets starting values. The rendered element
 * is fed in as sampler register 0 and Offset as float constant register 0.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Evdevex.Helper.Effects
{
    public class FocusEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(FocusEffect), 0);
        /// <summary>
        /// The callback copies each new Offset into shader constant register c0. Its default is
        /// 0.0.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register("Offset", typeof(double), typeof(FocusEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
        public FocusEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri(@"/Evdevex.Helper;component/Effects/FocusEffect.ps", UriKind.Relative);
            base.PixelShader = pixelShader;
            // Without these two calls the shader would keep its registers unset until a property
            // first changes.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(OffsetProperty);
        }

        public Brush Input
        {
            get { return ((Brush)(this.GetValue(InputProperty))); }
            set { this.SetValue(InputProperty, value); }
        }

        public double Offset
        {
            get { return ((double)(this.GetValue(OffsetProperty))); }
            set { this.SetValue(OffsetProperty, value); }
        }
    }
}
