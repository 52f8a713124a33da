/*
 * Holds the package-wide default property values, event animations, a transition shader and a
 * foldout setting in a ScriptableObject asset reached through the AssetConfig singleton.
 * Components read these defaults through the read-only properties. ColorAnimator.Reset, for
 * example, takes DefaultColorProps and DefaultEventAnimations from DabConfig.Instance.
 */
using FenmeFen.Singleton;
using UnityEngine;

namespace FenmeFen.DAB
{
    [CreateAssetMenu(menuName = "D.A. Assets/DabConfig")]
    [ResourcePath("")]
    public class DabConfig : AssetConfig<DabConfig>
    {
		public const string DabConfigStr = "DabConfig";
		[SerializeField] AnimatedProperty<Vector2> _defaultScaleProps;
		public AnimatedProperty<Vector2> DefaultScaleProps => _defaultScaleProps;
		[SerializeField] AnimatedProperty<Vector2> _defaultPositionProps;
		public AnimatedProperty<Vector2> DefaultPositionProps => _defaultPositionProps;
		[SerializeField] AnimatedProperty<float> _defaulRotationProps;
		public AnimatedProperty<float> DefaulRotationProps => _defaulRotationProps;
		[SerializeField] AnimatedProperty<Color> _defaultColorProps;
		public AnimatedProperty<Color> DefaultColorProps => _defaultColorProps;
		[SerializeField] AnimatedProperty<AnimatedGradient> _defaultGradientProps;
		public AnimatedProperty<AnimatedGradient> DefaultGradientProps => _defaultGradientProps;
		/// <summary>
		/// ColorAnimator.Reset assigns this value to a newly reset component together with
		/// DefaultColorProps.
		/// </summary>
		[SerializeField] EventAnimations _defaultEventAnimations;
		public EventAnimations DefaultEventAnimations => _defaultEventAnimations;
		[Space]
		[SerializeField] Shader _spriteTransitionShader;
		public Shader SpriteTransitionShader => _spriteTransitionShader;
		[Space]
		[SerializeField] FoldoutEvents _foldoutEvents = FoldoutEvents.OnPointerClick;
		public FoldoutEvents FoldoutEvents => _foldoutEvents;
	}
}
