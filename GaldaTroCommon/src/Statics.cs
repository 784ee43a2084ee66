/*
 * Holds one shared Router, created when Statics is first used.
 */
using GaldaTro.Common.Types;

namespace GaldaTro.Common
{
    public class Statics
	{
		public static readonly Router Router = new Router();
	}
}
