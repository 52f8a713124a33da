/*
 * On Awake, sets the Slider on the same GameObject to a random float from 75 to 100.
 */
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class TubeLevelsTestValues : MonoBehaviour
{
    private Slider _slider;

    private void Awake() {
        _slider = GetComponent<Slider>();
        float randomValue = Random.Range(75f, 100f);
        _slider.value = randomValue;
    }
}
