using Entities.Components;
using EntityTypes.Animation;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
    /// <summary>
    /// Enumerator class that returns all the possible bones defined in the HumanBodyBone enum. Helps for doing foreach with all the possible bones in a HumanoidComponent.
    /// </summary>
    public class HumanoidBoneEnumerator : IEnumerable<(HumanBodyBone, Entity)>
    {
        /// <summary>
        /// The bone entity for each bone is looked up through this component.
        /// </summary>
        protected readonly HumanoidComponent humanoid;

        public HumanoidBoneEnumerator(HumanoidComponent humanoid)
        {
            this.humanoid = humanoid;
        }

        public IEnumerator<(HumanBodyBone, Entity)> GetEnumerator()
        {
	        // The bound of 69 is fixed rather than taken from the enum; GetBoneEntity is called
	        // for every value below it.
	        for (int i = 0; i < 69; i++)
	        {
		        yield return ((HumanBodyBone) i, humanoid.GetBoneEntity((HumanBodyBone) i));
	        }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
