// Stand-in for the chart asset (namespace ChartUtil): a chart's data and options. UpdateChart redraws
// the chart in the asset; here nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace ChartUtil
{
    public class Chart : MonoBehaviour
    {
        public ChartData chartData;
        public ChartOptions chartOptions;
        public void UpdateChart() { }
    }

    public class ChartData : MonoBehaviour
    {
        public List<Series> series = new List<Series>();
        public List<string> categories = new List<string>();
    }

    public class ChartOptions : MonoBehaviour
    {
        public Axis xAxis = new Axis();
        public Axis yAxis = new Axis();
        public PlotOptions plotOptions = new PlotOptions();
        public Legend legend = new Legend();
    }

    public class Axis
    {
        public string title;
        public float min, max;
        public bool autoAxisValues = true, enableLabel = true, enableAxisLine = true, enableGridLine = true, enableTick = true;
        public LabelOption labelOption = new LabelOption();
    }

    public class LabelOption
    {
        public int fontSize = 14;
    }

    public class PlotOptions
    {
        public BarChartOption barChartOption = new BarChartOption();
    }

    public class BarChartOption
    {
        public float barWidth = 10;
    }

    public class Legend
    {
        public bool enable = true;
    }

    public class Series
    {
        public string name;
        public bool show = true;
        public int colorIndex;
        public List<Data> data = new List<Data>();
    }

    public class Data
    {
        public float value;
        public bool show = true;
        public Data(float value) => this.value = value;
    }
}
