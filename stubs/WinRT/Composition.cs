// Stand-in of Windows.UI.Composition and Win2D's effects (Microsoft.Graphics.Canvas.Effects): plain
// objects that keep what they are given, with nothing drawn. Also the namespaces that src/ imports
// without using a type of them.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Windows.Graphics.Effects;
using Windows.UI.Composition;

namespace Windows.Graphics.Effects
{
    public interface IGraphicsEffectSource
    {
    }

    public interface IGraphicsEffect : IGraphicsEffectSource
    {
    }
}

namespace Microsoft.Graphics.Canvas.Effects
{
    public enum EffectBorderMode
    {
        Hard = 1
    }

    public struct Matrix5x4
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;
        public float M51, M52, M53, M54;
    }

    public sealed class GaussianBlurEffect : IGraphicsEffect
    {
        public string Name { get; set; }

        public float BlurAmount { get; set; }

        public EffectBorderMode BorderMode { get; set; }

        public IGraphicsEffectSource Source { get; set; }
    }

    public sealed class ColorMatrixEffect : IGraphicsEffect
    {
        public string Name { get; set; }

        public IGraphicsEffectSource Source { get; set; }

        public Matrix5x4 ColorMatrix { get; set; }
    }

    public sealed class Transform2DEffect : IGraphicsEffect
    {
        public string Name { get; set; }

        public IGraphicsEffectSource Source { get; set; }

        public Matrix3x2 TransformMatrix { get; set; }
    }
}

namespace Windows.UI.Composition
{
    public enum AnimationIterationBehavior
    {
        Forever = 1
    }

    public class CompositionObject : IDisposable
    {
        internal readonly Dictionary<string, CompositionAnimation> Animations = new Dictionary<string, CompositionAnimation>();

        public Compositor Compositor { get; internal set; }

        /// <summary>
        /// This only records the animation under the property name, replacing any earlier one.
        /// Unlike Windows, nothing runs and the property never changes.
        /// </summary>
        public void StartAnimation(string propertyName, CompositionAnimation animation) => Animations[propertyName] = animation;

        public void StopAnimation(string propertyName) => Animations.Remove(propertyName);

        /// <summary>
        /// This only forgets the recorded animations, whereas in Windows Dispose releases the
        /// object itself.
        /// </summary>
        public void Dispose() => Animations.Clear();
    }

    public sealed class Compositor
    {
        public CompositionEffectFactory CreateEffectFactory(IGraphicsEffect graphicsEffect) => new CompositionEffectFactory { Compositor = this, Effect = graphicsEffect };

        public CompositionBackdropBrush CreateBackdropBrush() => new CompositionBackdropBrush { Compositor = this };

        public SpriteVisual CreateSpriteVisual() => new SpriteVisual { Compositor = this };

        public ScalarKeyFrameAnimation CreateScalarKeyFrameAnimation() => new ScalarKeyFrameAnimation { Compositor = this };
    }

    public class Visual : CompositionObject
    {
        public Vector2 Size { get; set; }
    }

    public sealed class SpriteVisual : Visual
    {
        public CompositionBrush Brush { get; set; }
    }

    public class CompositionBrush : CompositionObject
    {
    }

    public sealed class CompositionBackdropBrush : CompositionBrush
    {
    }

    public sealed class CompositionEffectBrush : CompositionBrush
    {
        internal readonly Dictionary<string, CompositionBrush> Sources = new Dictionary<string, CompositionBrush>();

        public void SetSourceParameter(string name, CompositionBrush source) => Sources[name] = source;
    }

    public sealed class CompositionEffectFactory : CompositionObject
    {
        internal IGraphicsEffect Effect;

        /// <summary>
        /// The brush takes nothing from the factory's effect, so nothing is blurred or tinted,
        /// unlike Windows.
        /// </summary>
        public CompositionEffectBrush CreateBrush() => new CompositionEffectBrush { Compositor = Compositor };
    }

    public sealed class CompositionEffectSourceParameter : IGraphicsEffectSource
    {
        internal readonly string Name;

        public CompositionEffectSourceParameter(string name)
        {
            Name = name;
        }
    }

    public class CompositionAnimation : CompositionObject
    {
    }

    public class KeyFrameAnimation : CompositionAnimation
    {
        public TimeSpan Duration { get; set; }

        public AnimationIterationBehavior IterationBehavior { get; set; }
    }

    public sealed class ScalarKeyFrameAnimation : KeyFrameAnimation
    {
        internal readonly SortedList<float, float> KeyFrames = new SortedList<float, float>();

        public void InsertKeyFrame(float normalizedProgressKey, float value) => KeyFrames[normalizedProgressKey] = value;
    }
}

namespace Windows.UI.Xaml.Hosting
{
    public static class ElementCompositionPreview
    {
        private static readonly Compositor Compositor = new Compositor();
        private static readonly ConditionalWeakTable<UIElement, Visual> Visuals = new ConditionalWeakTable<UIElement, Visual>();
        private static readonly ConditionalWeakTable<UIElement, Visual> ChildVisuals = new ConditionalWeakTable<UIElement, Visual>();

        /// <summary>
        /// Animating or resizing this visual does not change the element here, unlike Windows,
        /// where the element moves or fades with it.
        /// </summary>
        public static Visual GetElementVisual(UIElement element) => Visuals.GetValue(element, _ => new Visual { Compositor = Compositor });

        /// <summary>
        /// The child visual is only stored, whereas Windows draws it over the element's content.
        /// </summary>
        public static void SetElementChildVisual(UIElement element, Visual visual) => ChildVisuals.AddOrUpdate(element, visual);
    }
}

namespace Windows.UI.Composition.Interactions { internal static class Imported { } }
namespace Windows.Devices.Input { internal static class Imported { } }
namespace Windows.ApplicationModel.DataTransfer { internal static class Imported { } }
namespace Windows.ApplicationModel.Core { internal static class Imported { } }
namespace Windows.ApplicationModel.Resources { internal static class Imported { } }
namespace Windows.UI.Text { internal static class Imported { } }
namespace Windows.UI.Xaml.Data { internal static class Imported { } }
namespace Windows.Storage.Streams { internal static class Imported { } }
namespace System.Runtime.InteropServices.WindowsRuntime { internal static class Imported { } }
