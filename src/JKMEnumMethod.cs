/*
 * Declares a single-value enum whose one member, GenJKMToken, equals zero.
 */
using DAL;
using DBUtility;

namespace BLL
{
	public enum JKMEnumMethod
	{
		GenJKMToken = 0
	}
}
