using UnityEngine;

namespace Selrifen.Update
{
    // Yield instructions shared by the coroutines, so none is allocated per wait.
    public static class CoroInstructions
    {
        public static readonly WaitForSeconds WaitForSeconds_01 = new WaitForSeconds(0.1f);
        public static readonly WaitForSeconds WaitForSeconds_1 = new WaitForSeconds(1f);
        public static readonly WaitForEndOfFrame WaitForEndOfFrame_ = new WaitForEndOfFrame();
    }
}
