/*
 * Wraps the caller's list by reference, so enumeration sees later changes to that list; subclasses
 * reach it through Items.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GaldaTro.Orilla.Common.Models.Queryable
{
	public class Queryable<T> : IEnumerable<T>
	{
		protected List<T> Items;

		public Queryable(List<T> items)
		{
			Items = items;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
