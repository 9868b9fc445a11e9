/*
 * Defines recovery action kinds and a mutable pair of action type and delay, which SvcInstaller
 * queues as restart steps.
 */
namespace Lormedex.ServiceUtils
{
	public enum RecoverAction
	{
		None,
		Restart,
		Reboot,
		RunCommand
	}

	class FailureAction
	{
		RecoverAction type;
		int delay;

		/// <summary>
		/// Leaves Type as None and Delay as 0 until the properties are set.
		/// </summary>
		public FailureAction()
		{ }

		public FailureAction(RecoverAction actionType, int actionDelay)
		{
			type = actionType;
			delay = actionDelay;
		}

		public RecoverAction Type
		{
			get { return type; }
			set { type = value; }
		}

		public int Delay
		{
			get { return delay; }
			set { delay = value; }
		}
	}
}
