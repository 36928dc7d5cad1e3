/*
 * Collects the pixels of one moving object and, as each point is added, updates running bounds and
 * coordinate sums, so the bounding rectangle, mean point and density are read without rescanning
 * the point list.
 */
using System.Drawing;
using System.Collections.Generic;

namespace VideoMotionDetectionLibrary
{
    public class MovingObject
    {
        public void AddPoint(Point point)
        {
            pointsOfObject.Add(point);

            // The first point sets all four bounds, because the minimums start at int.MaxValue and
            // the maximums at int.MinValue.
            if (minX > point.X)
            {
                minX = point.X;
            }
            if (maxX < point.X)
            {
                maxX = point.X;
            }
            if (minY > point.Y)
            {
                minY = point.Y;
            }
            if (maxY < point.Y)
            {
                maxY = point.Y;
            }

            sumX += point.X;
            countX++;
            sumY += point.Y;
            countY++;
        }

        public Point GetPoint(int index)
        {
            return pointsOfObject[index];
        }

        public int Count
        {
            get
            {
                return pointsOfObject.Count;
            }
        }

        public Rectangle ObjectIncludingRectangle
        {
            get
            {
                // Points (2,3) and (5,7) give Rectangle(2,3,3,4); a single point gives width and
                // height 0.
                return new Rectangle(minX, minY, maxX - minX, maxY - minY);
            }
        }

        public Point AverageObjectPoint
        {
            get
            {
                // Needs at least one point; integer division truncates, so X values 1 and 2
                // average to 1.
                return new Point(sumX / countX, sumY / countY);
            }
        }

        public double ObjectDensity
        {
            get
            {
                // Adding 1 counts pixels inclusively: 6 points in a 3 by 2 rectangle give 6 / (4 *
                // 3) = 0.5.
                return Count / ((double)(ObjectIncludingRectangle.Width + 1) * (ObjectIncludingRectangle.Height + 1));
            }
        }

        private List<Point> pointsOfObject = new List<Point>();
        private int minX = int.MaxValue;
        private int maxX = int.MinValue;
        private int minY = int.MaxValue;
        private int maxY = int.MinValue;
        private int sumX;
        private int countX;
        private int sumY;
        private int countY;
    }
}
