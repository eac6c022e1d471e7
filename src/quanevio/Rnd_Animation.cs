/*
 * On start, plays the named state of this object's Animator on layer 0 from a random normalized
 * time in 0 to 1, offsetting identical objects.
 */
using UnityEngine;

namespace quanevio
{
    public class Rnd_Animation : MonoBehaviour
    {
        private Animator anim;
        private float offsetAnim;

        [SerializeField]
        private string titleAnim;

        void Start()
        {
            anim = GetComponent<Animator>();
            offsetAnim = Random.Range(0.0f, 1.0f);

            anim.Play(titleAnim, 0, offsetAnim);

        }


        void Update()
        {

        }
    }
}
