/*
 * Collects actions from any thread under a lock; check runs all queued actions in insertion order.
 */
using System;
using System.Collections.Generic;

namespace WSA.util
{
	public class CQueue
	{
		private Queue<Action> queue = new Queue<Action>();

		public void add(Action a)
		{
			lock(queue)
			{
				queue.Enqueue(a);
			}
		}

		public void check()
		{
			if (queue.Count > 0)
			{
				lock(queue)
				{
					while(queue.Count > 0)
						queue.Dequeue()();
				}
			}
		}
	}
}
