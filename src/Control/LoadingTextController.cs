/*
 * Animates a loading or saving label. BeginSequence starts a coroutine that reads the localized
 * base text once, then appends one, two and three dots in turn.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace Control
{
    /// <summary>
    /// Cycles the indicator's text through one to three dots until the indicator is destroyed.
    /// </summary>
    public class LoadingTextController : MonoBehaviour
    {
        public void BeginSequence(bool saving)
        {
            StartCoroutine(TextSequence(saving));
        }

        private IEnumerator TextSequence(bool saving)
        {
            Text label = GetComponent<Text>();
            string baseText = LocalizationSettings.StringDatabase.GetTable("MivanixLanguagesTable")
                .GetEntry(saving ? "Saving_Text" : "Loading_Text").GetLocalizedString();
            for (int dots = 1; ; dots = dots % 3 + 1)
            {
                label.text = baseText + new string('.', dots);
                // dots % 3 + 1 steps 1, 2, 3, 1 every half second of real time, unaffected by
                // timeScale; the loop has no exit.
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }
    }
}
