/*
 * Declares an enum of three codes, ZT, FJM and JJD, numbered 0 to 2.
 */
using System.Web;
using DBUtility;
namespace BLL.velvaRo
{
	public enum JKMType
	{
		ZT = 0,
		FJM = 1,
		JJD = 2
	}
}
