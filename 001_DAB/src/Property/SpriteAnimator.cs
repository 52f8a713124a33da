/*
 * Cross-fades between two sprites by swapping the Image's material for a shader-driven transition.
 * On animation start the idle and target sprite textures are loaded into the material, and each
 * frame only the material's progress value moves with the curve.
 */
using FenmeFen.Singleton;
using UnityEngine;
using UnityEngine.UI;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/SpriteAnimator (DAB)", 32)]
    [RequireComponent(typeof(Image))]
    public class SpriteAnimator : BasePropertyAnimator<Sprite>
    {
        /// <summary>
        /// Created once per component from the config's transition shader and destroyed along with
        /// the component.
        /// </summary>
        private Material _transitionMaterial;

        private float _transitionProgress
        {
            get => _transitionMaterial.GetFloat("_TransitionProgress");
            set => _transitionMaterial.SetFloat("_TransitionProgress", value);
        }

        private Texture _mainTex
        {
            get => _transitionMaterial.GetTexture("_MainTex");
            set => _transitionMaterial.SetTexture("_MainTex", value);
        }

        private Texture _nextTex
        {
            get => _transitionMaterial.GetTexture("_NextTex");
            set => _transitionMaterial.SetTexture("_NextTex", value);
        }

        protected override void ApplyValue(float curveValue, Sprite from, Sprite to)
        {
            // Only the progress changes per frame; the textures come from OnStartAnimation, which
            // must have run first.
            _transitionProgress = curveValue;
        }

        protected override void OnStartAnimation()
        {
            SetTexturesToMaterial();
        }

        private void SetTexturesToMaterial()
        {
            if (_transitionMaterial == null)
            {
                _transitionMaterial = new Material(SingletonScriptableObject<DabConfig>.Instance.SpriteTransitionShader);
            }

            _targetGraphic.material = _transitionMaterial;

            // A missing sprite gives a null texture instead of throwing.
            _mainTex = _idleValue?.texture;
            _nextTex = _targetValue?.texture;
        }

        protected override void SetIdleValue()
        {
            _idleValue = (_targetGraphic as Image).sprite;
        }

        private void Reset()
        {
            // Only the event animations receive defaults here.
            _animations = SingletonScriptableObject<DabConfig>.Instance.DefaultEventAnimations;
        }

        private void OnDestroy()
        {
            Destroy(_transitionMaterial);
        }
    }
}
