namespace Entities.Character.Humanoid
{
	/// <summary>
	/// Abstract class from which all mapping rules should derive
	/// </summary>
	public abstract class HumanMappingRule
	{
		/// <summary>
		/// Identifies the rule type.
		/// </summary>
		public abstract string name
		{
			get;
		}

		/// <summary>
		/// Tells whether the rule needs to be evaluated again in a second pass.
		/// </summary>
		public abstract bool secondPass
		{
			get;
		}

		protected HumanMappingRule()
		{
		}

		/// <summary>
		/// Checks if the rule is dirty (no valid and need to redo detection)
		/// </summary>
		public bool isDirty
		{
			get;
			set;
		}

		/// <summary>
		/// The template from whom the rule was copied from (needed for testing against a template instead of instance)
		/// </summary>
		public string templateName
		{
			get;
			set;
		}

		/// <summary>
		/// Evaluates the node chain against the rules explained in the deriving class
		/// </summary>
		/// <param name="bodyPart">The body part (HumanBodyNode array) to evaluate</param>
		/// <returns>True, if successful, false otherwise</returns>
		public abstract bool EvaluateRule(HumanBodyPart bodyPart);
	}

	/// <summary>
	/// A mapping rule that always returns true.
	/// </summary>
	public class HumanMappingRuleNoParent : HumanMappingRule
	{
		public override string name
		{
			get
			{
				return "MappingRuleNoParent";
			}
		}

		public override bool secondPass
		{
			get
			{ //There is no need for a second pass.
				return false;
			}
		}

		/// <summary>
		/// Accepts any body part, including one with no bones.
		/// </summary>
		public override bool EvaluateRule(HumanBodyPart bodyPart)
		{
			return true;
		}
	}
}
