/*
 * Keeps a stack of covered menus. OpenMenu hides the current menu and pushes it, and
 * ButtonPrevousMenu hides or destroys the current one and pops the last covered menu back into
 * view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Control
{
    /// <summary>
    /// Shows one menu at a time and keeps the menus it covered, so each can be shown again.
    /// </summary>
    public class MenuController : MonoBehaviour
    {
        [SerializeField] private GameObject currentMenu;
        private readonly Stack<GameObject> previousMenus = new Stack<GameObject>();

        void Awake()
        {
            LocationPointer.menuController = this;
        }

        public void OpenMenu(GameObject menu)
        {
            // A null currentMenu is not pushed, so the first menu opened without a serialized one
            // has nothing to return to.
            if (currentMenu != null)
            {
                currentMenu.SetActive(false);
                previousMenus.Push(currentMenu);
            }
            currentMenu = menu;
            menu.SetActive(true);
        }

        public void ButtonPrevousMenu(bool destroyCurrent)
        {
            if (previousMenus.Count == 0)
            {
                Debug.LogWarning("MenuController: no previous menu to return to.");
                return;
            }
            // A destroyed menu cannot be reopened. With false, the menu stays in the scene,
            // inactive, but is no longer on the stack.
            if (destroyCurrent)
                Destroy(currentMenu);
            else
                currentMenu.SetActive(false);
            currentMenu = previousMenus.Pop();
            currentMenu.SetActive(true);
        }
    }
}
