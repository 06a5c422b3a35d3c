/*
 * Three-state transactional flag for a queue, with Unknown as the third.
 */
using System;

namespace Evbevik.MSMQ
{
  [Serializable]
  public enum QueueTransactionalStatus { Transactional, NonTransactional, Unknown };
}
