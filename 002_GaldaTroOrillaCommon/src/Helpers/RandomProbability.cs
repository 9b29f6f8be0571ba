/*
 * Draws a random yes/no outcome that is true with a chance of chanceOnScale out of scale.
 */
using System;

namespace GaldaTro.Orilla.Common.Helpers
{
    public class RandomProbability
    {
        private readonly Random _randomGen = new Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0));
        /// <summary>
        /// Next(scale) yields 0 to scale-1, so with scale 10 and chance 3 only 0, 1 and 2 give
        /// true, which is 30%. Requires 1 &lt;= chanceOnScale &lt; scale.
        /// </summary>
        public bool Calculate(int scale = 100, int chanceOnScale = 50)
        {
            if (chanceOnScale >= scale)
                throw new ArgumentException("Chance is equal to or higher than scale", nameof(chanceOnScale));
            if (scale < 2)
                throw new ArgumentException("Must at least be 2", nameof(scale));
            if (chanceOnScale < 1)
                throw new ArgumentException("Must at least be 1", nameof(chanceOnScale));

            return _randomGen.Next(scale) < chanceOnScale;
        }
    }
}
