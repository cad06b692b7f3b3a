/*
 * Holds a time offset, a scene number and a name as one value-equal record; properties change only
 * through initializers or with-expressions.
 */
using System;

namespace App.Efb
{
	public sealed record LaunchRecord
	{
		public LaunchRecord(TimeSpan timeUtc, int scene, string name)
		{
			TimeUtc = timeUtc;
			Scene = scene;
			Name = name;
		}

		public TimeSpan TimeUtc { get; init; }

		public int Scene { get; init; }

		public string Name { get; init; }

		/// <summary>
		/// Allows positional unpacking, such as var (t, s, n) = record, in constructor order.
		/// </summary>
		public void Deconstruct(out TimeSpan timeUtc, out int scene, out string name)
		{
			timeUtc = TimeUtc;
			scene = Scene;
			name = Name;
		}
	}
}
