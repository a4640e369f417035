/*
 * A subclass of ActionBase that adds nothing; all behaviour comes from ActionBase.
 */
using Brimerel.Xcalibur.Common.Models.Action;

namespace Brimerel.Xcalibur.Service.Workflow.Generic.Actions
{
    public class Action1 : ActionBase
    {
    }
}
