/*
 * Shows up to five direction options above an object; each direction's integer value indexes both
 * an option GameObject and its fill SpriteRenderer.
 */
using UnityEngine;


namespace GallaLia
{
    public class OverheadRadialMenu : MonoBehaviour
    {
        public GameObject[] options = new GameObject[5];
        public SpriteRenderer[] fills = new SpriteRenderer[5];

        public Color defaultColor = new Color(0f, 0f, 0f, 0f);
        public Color selectedColor = Color.red;

        void Awake()
        {
            // Hides every option and clears every fill so the menu starts invisible, which needs
            // all five slots of both arrays assigned.
            for (int i = 0; i < 5; i++) {
                options[i].SetActive(false);
                fills[i].color = defaultColor;
            }
        }

        public void BeginInteracting(params Interactable.InteractionDirection[] dirs)
        {
            for (int i = 0; i < dirs.Length; i++) {
                // The enum value is the array index, so each passed direction must cast to 0
                // through 4.
                options[(int)dirs[i]].SetActive(true);
                fills[(int)dirs[i]].color = defaultColor;
            }

            // By default, select the first choice
            fills[0].color = selectedColor;
        }

        public void EnableInteractionDirection(Interactable.InteractionDirection dir)
        {
            options[(int)dir].SetActive(true);
            fills[(int)dir].color = defaultColor;
        }


        public void DoneInteracting()
        {
            for (int i = 0; i < 5; i++) {
                options[i].SetActive(false);
                fills[i].color = defaultColor;
            }
        }


        public void Select(Interactable.InteractionDirection dir)
        {
            for (int i = 0; i < 5; i++) {
                // Only the matching fill gets selectedColor and every other fill is reset, so the
                // previous selection is cleared.
                if ((int)dir == i) {
                    fills[i].color = selectedColor;
                } else {
                    fills[i].color = defaultColor;
                }
            }
        }

    }

}
