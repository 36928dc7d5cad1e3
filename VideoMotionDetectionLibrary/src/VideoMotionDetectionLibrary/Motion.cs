using System.Collections.Generic;

namespace VideoMotionDetectionLibrary
{
    /// <summary>
    /// Motion class represents a set of moving objects.
    /// </summary>
    /// <remarks>
    /// In this sense, the Motion class is a group of objects,
    /// each of which is a group of points.
    /// </remarks>
    public class Motion
    {
        /// <summary>
        /// Objects keep insertion order, which is the order GetMovingObject indexes; duplicates are
        /// kept.
        /// </summary>
        public void AddMovingObject(MovingObject movingObject)
        {
            movingObjects.Add(movingObject);
        }

        /// <summary>
        /// Throws for an index outside 0 to Count - 1.
        /// </summary>
        public MovingObject GetMovingObject(int index)
        {
            return movingObjects[index];
        }

        public int Count
        {
            get
            {
                return movingObjects.Count;
            }
        }

        private List<MovingObject> movingObjects = new List<MovingObject>();
    }
}
