using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assessments
{
    /// <summary>
    /// Plots the reach in each direction, the directions evenly spaced clockwise from forward, and
    /// the logged path. 100 percent lies on the circle that touches the rect's nearest edge.
    /// </summary>
    public class LimitsOfStabilityGraph : MonoBehaviour
    {
        public List<Vector2> reachPoints = new List<Vector2>();
        public List<Vector2> pathPoints = new List<Vector2>();

        public void FillDataInstantly(List<float> reachPerDirection, List<LoggedPosition> path)
        {
            Rect area = GetComponent<RectTransform>().rect;
            float unit = Math.Min(area.width, area.height) / 2f / 100f;
            reachPoints = reachPerDirection.Select((reach, direction) =>
            {
                double angle = 2 * Math.PI * direction / reachPerDirection.Count;
                return new Vector2((float)Math.Sin(angle) * reach * unit, (float)Math.Cos(angle) * reach * unit);
            }).ToList();
            pathPoints = path.Select(position => new Vector2(position.x * unit, position.y * unit)).ToList();
        }

        public void ClearData()
        {
            reachPoints = new List<Vector2>();
            pathPoints = new List<Vector2>();
        }
    }
}
