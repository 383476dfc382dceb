using System;
using System.Collections.Generic;
using UnityEngine;

namespace Control
{
    /// <summary>
    /// The popup shown when a request cannot reach the server. Each button closes the popup first,
    /// so an action that fails again opens a new one.
    /// </summary>
    public class NoConnectionPopup : MonoBehaviour
    {
        private List<Action> retryActions;
        private Action onDiscard;
        private Action onSkip;

        public void Initialize(Action onRetry)
        {
            Initialize(onRetry, null, null);
        }

        public void Initialize(Action onRetry, Action onDiscard, Action onSkip)
        {
            retryActions = new List<Action> { onRetry };
            this.onDiscard = onDiscard;
            this.onSkip = onSkip;
        }

        public void AddRetryAction(Action onRetry)
        {
            retryActions.Add(onRetry);
        }

        public void Retry()
        {
            Destroy(gameObject);
            foreach (Action retryAction in retryActions)
                retryAction?.Invoke();
        }

        public void Discard()
        {
            Destroy(gameObject);
            onDiscard?.Invoke();
        }

        public void Skip()
        {
            Destroy(gameObject);
            onSkip?.Invoke();
        }
    }
}
