/*
 * Outcome of an integrity check: a success flag plus the accumulated log text.
 */
namespace mg_IntegrityCheck
{
	public class IntegrityCheckResult
	{
		public bool		_success;
		public string	_log;
	}
}
