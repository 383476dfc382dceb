using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assessments
{
    /// <summary>
    /// Plots a stabilometry path around the centre of its rect, scaled so that the farthest
    /// position reaches the nearest edge.
    /// </summary>
    public class StabilometryGraph : MonoBehaviour
    {
        public List<Vector2> plottedPoints = new List<Vector2>();

        public void FillDataInstantly(List<LoggedPosition> loggedPositions)
        {
            Rect area = GetComponent<RectTransform>().rect;
            float extent = loggedPositions.Select(position => Math.Max(Math.Abs(position.x), Math.Abs(position.y))).DefaultIfEmpty(0).Max();
            float scale = extent > 0 ? Math.Min(area.width, area.height) / 2f / extent : 0;
            plottedPoints = loggedPositions.Select(position => new Vector2(position.x * scale, position.y * scale)).ToList();
        }

        public void ClearData()
        {
            plottedPoints = new List<Vector2>();
        }
    }
}
