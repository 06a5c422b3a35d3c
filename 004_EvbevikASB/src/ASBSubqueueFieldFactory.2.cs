/*
 * Supplies two columns, queue name and message count, read from any QueueDataInfo. The default set
 * is the full set, and each call returns a new array.
 */
using Evbevik.Common;

namespace Evbevik.ASB
{
  public class ASBSubqueueFieldFactory : IDisplayableFieldsFactory
  {
    public static readonly DisplayableField Name = new LambdaField<QueueDataInfo>("Name", typeof (string), q => q.QueueName);
    public static readonly DisplayableField Count = new LambdaField<QueueDataInfo>("Count", typeof (int), q => q.Count);
    
    public DisplayableField[] AllAvailableFields
    {
      get { return new DisplayableField[] { Name, Count }; }
    }

    public DisplayableField[] DefaultFields
    {
      get { return AllAvailableFields; }
    }
  }
}
