namespace SpPerfChart { public class PerfChart : System.Windows.Forms.UserControl {} public class ChartPen {} }
namespace System.Windows.Forms.DataVisualization.Charting { public class Chart : Control {} public class ChartArea {} public class Legend {} public class Series {} public class DataPoint { public DataPoint(double x, double y) {} } }
