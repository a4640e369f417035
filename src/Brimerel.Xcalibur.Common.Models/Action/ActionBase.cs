/*
 * Empty abstract base type for actions.
 */
namespace Brimerel.Xcalibur.Common.Models.Action
{
    public abstract class ActionBase
    {
    }
}
