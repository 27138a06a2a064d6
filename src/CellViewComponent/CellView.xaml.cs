/*
 * Draws a bar chart of battery cell voltages inside a WPF user control that hosts a Windows Forms
 * chart, `chartBatVoltage`, and puts a voltage text above each bar. The constructor configures the
 * chart once and creates 16 text annotations, one for each possible cell. `UpdateCellView`
 * rebuilds the two stacked series from a voltage buffer and a balancing bitmask. `SetMinMax` sets
 * the Y range. `Chart_PostPaint` moves each text vertically after every paint, when pixel
 * conversions reflect the current layout. The annotations are added in index order, so while the
 * chart holds no others, `chart.Annotations[i]` and `cellVoltageTexts[i]` are the same object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.DataVisualization.Charting;
using Battery_Insider;

namespace CellViewComponent
{
    /// <summary>
    /// Interaction logic for CellView.xaml
    /// </summary>
    public partial class CellView : UserControl
    {
        /// <summary>
        /// Static, so the last range applied by SetMinMax is shared by every CellView instance, not
        /// kept per control.
        /// </summary>
        static double oldMinChartValue = 0;
        static double oldmaxChartValue = 0;
        /// <summary>
        /// Pixel positions are recomputed on each paint in Chart_PostPaint and only read there.
        /// </summary>
        double voltagePixelPosition;
        double minPixelPosition;
        double maxPixelPosition;

        /// <summary>
        /// Exactly 16 annotations, matching the upper cell count accepted by UpdateCellView and the
        /// 16-step loops in this class.
        /// </summary>
        List<RectangleAnnotation> cellVoltageTexts = new List<RectangleAnnotation> { new RectangleAnnotation(),
                    new RectangleAnnotation(), new RectangleAnnotation(), new RectangleAnnotation(),
                    new RectangleAnnotation(), new RectangleAnnotation(), new RectangleAnnotation(),
                    new RectangleAnnotation(), new RectangleAnnotation(), new RectangleAnnotation(),
                    new RectangleAnnotation(), new RectangleAnnotation(), new RectangleAnnotation(),
                    new RectangleAnnotation(), new RectangleAnnotation(), new RectangleAnnotation()};

        public CellView()
        {
            // Must run before SetupChartProperties, because chartBatVoltage, "chartArea1" and both
            // series come from the XAML and the setup indexes them by name.
            InitializeComponent();
            SetupChartProperties();
        }

        private void SetupChartProperties()
        {

            /**************************
               Setup chart properties
            **************************/

            // Set chart position, so that there's enough space for the annotations, and the legend is not overlapping 
            // with the labels on the X-axis
            chartBatVoltage.ChartAreas["chartArea1"].Position = new ElementPosition(-0.8f, -2, 99.4f, 103f);

            // Add event handler for PostPaint, so the annotations can follow the chart 
            this.chartBatVoltage.PostPaint += new System.EventHandler<System.Windows.Forms.DataVisualization.Charting.ChartPaintEventArgs>(this.Chart_PostPaint);

            // Main
            chartBatVoltage.BorderlineColor = Color.Black;

            // X axis
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.Interval = 1;
            // With offset 0.5, interval 1 and minimum 0.5, grid lines fall at 0.5, 1.5, 2.5 and so
            // on. Cell n is plotted at x = n, so each column sits centred between two grid lines.
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IntervalOffset = 0.5d;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IntervalOffsetType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IntervalType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.LabelStyle.IsEndLabelVisible = false;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.Enabled = true;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.IntervalType = DateTimeIntervalType.Auto;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.LineColor = Color.DarkGray;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.MajorTickMark.LineColor = Color.White;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.LabelStyle.Format = "";
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.LabelStyle.Font = new Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, 0); ;
            // Starting at 0.5 rather than 0 keeps the first column (x = 1) fully visible with no
            // empty slot on its left.
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.Minimum = 0.5d;
            chartBatVoltage.ChartAreas["chartArea1"].AxisX.IsMarginVisible = false;

            // Y axis
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.Interval = 0.2;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.IntervalOffsetType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.IntervalType = DateTimeIntervalType.Number;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.LabelStyle.Format = "{0.0} V";
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.LabelStyle.Font = new Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, 0); ;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorGrid.Interval = 0.2;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorGrid.LineColor = Color.DarkGray;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Solid;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MajorTickMark.LineColor = Color.White;
            // The initial 0 to 5 V range holds until SetMinMax is called.
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum = 5;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum = 0;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.IsMarginVisible = false;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.Enabled = true;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.Interval = 0.1;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.LineColor = Color.LightGray;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorGrid.LineDashStyle = ChartDashStyle.Solid;
            chartBatVoltage.ChartAreas["chartArea1"].AxisY.MinorTickMark.LineColor = Color.White;

            // Chart Area           
            chartBatVoltage.ChartAreas["chartArea1"].BorderWidth = 1;
            chartBatVoltage.ChartAreas["chartArea1"].BorderColor = Color.Black;
            chartBatVoltage.ChartAreas["chartArea1"].BorderDashStyle = ChartDashStyle.Solid;

            // Voltages (no balancing)
            chartBatVoltage.Series["voltagesNoBal"].ChartArea = "chartArea1";
            chartBatVoltage.Series["voltagesNoBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(145)))), ((int)(((byte)(165)))), ((int)(((byte)(215)))));
            // DrawSideBySide=False with StackedColumn puts both series at the same X, so a
            // column's total height is the sum of its two points.
            chartBatVoltage.Series["voltagesNoBal"].CustomProperties = "DrawSideBySide=False, EmptyPointValue=Zero, LabelStyle=Top";
            chartBatVoltage.Series["voltagesNoBal"].EmptyPointStyle.Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            chartBatVoltage.Series["voltagesNoBal"].Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartBatVoltage.Series["voltagesNoBal"].IsVisibleInLegend = false;
            chartBatVoltage.Series["voltagesNoBal"].MarkerBorderWidth = 3;
            chartBatVoltage.Series["voltagesNoBal"].SmartLabelStyle.MaxMovingDistance = 15;
            chartBatVoltage.Series["voltagesNoBal"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.StackedColumn;
            // This later Color assignment replaces the one set a few lines above.
            chartBatVoltage.Series["voltagesNoBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(24)))), ((int)(((byte)(65)))), ((int)(((byte)(128)))));
            chartBatVoltage.Series["voltagesNoBal"].BorderWidth = 1;
            chartBatVoltage.Series["voltagesNoBal"].BorderColor = Color.Black;
            chartBatVoltage.Series["voltagesNoBal"].BorderDashStyle = ChartDashStyle.Solid;

            // Voltages (balancing)
            chartBatVoltage.Series["voltagesBal"].ChartArea = "chartArea1";
            chartBatVoltage.Series["voltagesBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(145)))), ((int)(((byte)(165)))), ((int)(((byte)(215)))));
            chartBatVoltage.Series["voltagesBal"].CustomProperties = "DrawSideBySide=False, EmptyPointValue=Zero, LabelStyle=Top";
            chartBatVoltage.Series["voltagesBal"].EmptyPointStyle.Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(128)))));
            chartBatVoltage.Series["voltagesBal"].Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            chartBatVoltage.Series["voltagesBal"].IsVisibleInLegend = false;
            chartBatVoltage.Series["voltagesBal"].Label = "";
            chartBatVoltage.Series["voltagesBal"].IsValueShownAsLabel = false;
            chartBatVoltage.Series["voltagesBal"].MarkerBorderWidth = 3;
            chartBatVoltage.Series["voltagesBal"].SmartLabelStyle.MaxMovingDistance = 15;
            chartBatVoltage.Series["voltagesBal"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.StackedColumn;
            chartBatVoltage.Series["voltagesBal"].Color = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(208)))), ((int)(((byte)(103)))), ((int)(((byte)(9)))));
            chartBatVoltage.Series["voltagesBal"].BorderWidth = 1;
            chartBatVoltage.Series["voltagesBal"].BorderColor = Color.Black;
            chartBatVoltage.Series["voltagesBal"].BorderDashStyle = ChartDashStyle.Solid;

            // Anti-aliasing for the chart
            chartBatVoltage.AntiAliasing = AntiAliasingStyles.All;
            chartBatVoltage.TextAntiAliasingQuality = TextAntiAliasingQuality.High;

            // Setup values for labels
            for (int i = 0; i < 16; i++)
            {
                cellVoltageTexts[i].AllowMoving = false;
                cellVoltageTexts[i].Name = "cellVoltageText" + (i + 1).ToString();
                cellVoltageTexts[i].Alignment = System.Drawing.ContentAlignment.BottomCenter;
                cellVoltageTexts[i].Text = "";
                cellVoltageTexts[i].ForeColor = Color.Black;

                // Alpha 150 of 255 gives a semi-transparent white backing, so grid lines stay
                // faintly visible behind the text.
                cellVoltageTexts[i].BackColor = System.Drawing.Color.FromArgb(150, System.Drawing.Color.White);
                cellVoltageTexts[i].LineDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.NotSet;
                cellVoltageTexts[i].SendToBack();
                cellVoltageTexts[i].Font = new Font("Arial", 8);
                cellVoltageTexts[i].SmartLabelStyle.IsOverlappedHidden = false;

                // Adding in loop order is what makes chart.Annotations[i] match
                // cellVoltageTexts[i] in UpdateCellView and Chart_PostPaint.
                chartBatVoltage.Annotations.Add(cellVoltageTexts[i]);
            }
        }

        /// <summary>
        /// cellBuffer must hold at least cellCount values. A cellCount outside 4 to 16 leaves both
        /// series empty and the texts unchanged. The method returns true in every case.
        /// </summary>
        public bool UpdateCellView(ref float[] cellBuffer, UInt16 cellCount, UInt16 balancingFlags, float balanceToVoltage)
        {
            double voltage = 0.0, balancedVoltage = 0.0;

            // The current Y span divided by 50 serves as the minimum bar height; for an axis of
            // 1.0 to 4.8 V that is 3.8 / 50 = 0.076 V.
            double voltage2pixelDif = ((chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum - chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum) / 50); // Value that represents 1 pixel in voltage.

            // Clear chart series
            chartBatVoltage.Series["voltagesNoBal"].Points.Clear();
            chartBatVoltage.Series["voltagesBal"].Points.Clear();
          
            // The upper bound matches the 16 annotations; a larger count would index past
            // cellVoltageTexts.
            if (cellCount <= 16 && cellCount >= 4)
            {
                UInt16 i;
                for (i = 0; i < cellCount; i++)
                {
                    voltage = cellBuffer[i];

                    // Bit i of balancingFlags marks cell i + 1 as balancing; for example, flags
                    // 0x0005 select cells 1 and 3.
                    if (((balancingFlags >> i) & 1) == 1)
                    {
                       
                        // Protections against too small bar. To small bar gets distorted and starts jumping from one side to the other. 
                        float cellBalanceToVoltage = balanceToVoltage;
                        // The column is split so both parts still add up to the measured voltage.
                        // Example: 3.9 V balancing to 3.6 V gives 3.6 in voltagesNoBal and 0.3 in
                        // voltagesBal. At 3.62 V with a minimum of 0.076 V, the 0.02 V part is
                        // raised to 0.076 and the other part lowered to 3.544.
                        balancedVoltage = voltage - cellBalanceToVoltage;
                        if (balancedVoltage < voltage2pixelDif)
                        {
                            balancedVoltage = (float)voltage2pixelDif;        // Value that represents 1 pixel
                            cellBalanceToVoltage = (float)(voltage - balancedVoltage);
                        }
                        chartBatVoltage.Series["voltagesNoBal"].Points.AddXY(i + 1, cellBalanceToVoltage);
                        chartBatVoltage.Series["voltagesBal"].Points.AddXY(i + 1, balancedVoltage);
                        // Points[i] is the point just added, since both series were cleared and
                        // receive exactly one point per cell in order.
                        chartBatVoltage.Annotations[i].AnchorDataPoint = chartBatVoltage.Series["voltagesBal"].Points[i];
                        cellVoltageTexts[i].Text = voltage.ToString("N3");
                        // Subtracting half the annotation width centres the text horizontally on
                        // column i + 1.
                        chartBatVoltage.Annotations[i].X = i + 1 - chartBatVoltage.Annotations[i].Width / 2;
                    }

                    else
                    {
                        chartBatVoltage.Series["voltagesNoBal"].Points.AddXY(i + 1, voltage);
                        // A zero point keeps both series at the same length and index, which
                        // Chart_PostPaint relies on when it sums Points[i] from both.
                        chartBatVoltage.Series["voltagesBal"].Points.AddXY(i + 1, 0);
                        chartBatVoltage.Annotations[i].AnchorDataPoint = chartBatVoltage.Series["voltagesNoBal"].Points[i];
                        cellVoltageTexts[i].Text = voltage.ToString("N3");
                        chartBatVoltage.Annotations[i].X = i + 1 - chartBatVoltage.Annotations[i].Width / 2;
                    }
                }
                // Put at the end one empty point, so that the chart stays to the left of the panel and doesn't cover the labels on the left panels
                chartBatVoltage.ChartAreas["chartArea1"].AxisX.Maximum = 0.5 + i;
            }

            return true;
        }

        /// <summary>
        /// Empties both series and blanks all 16 texts. With no points left, the next paint moves
        /// every annotation to the bottom of the chart. Always returns true.
        /// </summary>
        public bool Clear()
        {
            // Clear chart series
            chartBatVoltage.Series["voltagesNoBal"].Points.Clear();
            chartBatVoltage.Series["voltagesBal"].Points.Clear();

            // Clear annotation texts
            for (int i = 0; i < 16; i++)
            {
                cellVoltageTexts[i].Text = "";
            }

            return true;
        }

        /// <summary>
        /// Clamping to 1.0 to 4.8 runs only when min or max differs from the last stored pair.
        /// Because the stored pair starts at 0 and 0, a first call of (0, 0) is applied unclamped.
        /// No check enforces min &lt; max.
        /// </summary>
        public bool SetMinMax(double min, double max)
        {
            double minChartValue;

            if ((oldMinChartValue != min) || (oldmaxChartValue != max))
            {
                if (min < 1.0d)
                    min = 1.0d;     // Minimum values that can be set via GUI

                if (max > 4.8)
                    max = 4.8f;      // Maximum value that can be set via GUI
            }

            if (chartBatVoltage.Series["voltagesNoBal"].Points.Count > 0)
            {
                minChartValue = chartBatVoltage.Series["voltagesNoBal"].Points.FindMinByValue().YValues[0];    // Lowest cell voltage of the battery
                double balancingValue = chartBatVoltage.Series["voltagesBal"].Points.FindMinByValue().YValues[0];    // Balancing value (how much voltage we want to remove from the cell voltage)

                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum = min;
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum = max;
            }
            else
            {
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Minimum = min;
                chartBatVoltage.ChartAreas["chartArea1"].AxisY.Maximum = max;
            }

            // The values stored here have already been clamped, and the next call compares against
            // them.
            oldMinChartValue = min;
            oldmaxChartValue = max;

            return true;
        }

        /// <summary>
        /// Exceptions in the body are swallowed, so a failed conversion during a paint simply
        /// leaves the annotations where they were.
        /// </summary>
        private void Chart_PostPaint(object sender, System.Windows.Forms.DataVisualization.Charting.ChartPaintEventArgs e)
        {
            // Positioning the annotations after the chart is rendered so that they are at the center of the chart (first chart rendered because its behind other).
            System.Windows.Forms.DataVisualization.Charting.Chart chart = sender as System.Windows.Forms.DataVisualization.Charting.Chart;
            System.Windows.Forms.DataVisualization.Charting.Axis axisY = chartBatVoltage.ChartAreas["chartArea1"].AxisY;

            double yPos, voltageValue;
            try
            {
                // Pixel Y grows downward, so the axis minimum has a larger pixel value than the
                // axis maximum.
                minPixelPosition = axisY.ValueToPixelPosition(axisY.Minimum);
                maxPixelPosition = axisY.ValueToPixelPosition(axisY.Maximum);

                // Subtracting 10 moves the upper limit 10 px down from the top of the plot,
                // leaving room for the text.
                if (maxPixelPosition > 10)              // Move maxPixelPosition by +10
                    maxPixelPosition = maxPixelPosition - 10;

                if (chart.Series["voltagesBal"].Points.Count > 0)
                {
                    for (int i = 0; i < chart.Series["voltagesBal"].Points.Count; i++)
                    {
                        if (chart.Annotations.Count > i)
                        {
                            // Real voltage
                            voltageValue = (chart.Series["voltagesBal"].Points[i].YValues[0] + chart.Series["voltagesNoBal"].Points[i].YValues[0]);
                            voltagePixelPosition = axisY.ValueToPixelPosition(voltageValue);

                            yPos = voltagePixelPosition - 20;       // Move label 20px 

                            // The text is kept between the top limit and 20 px above the axis
                            // minimum. Example: with the minimum at 330 px and the maximum at 30
                            // px, the allowed range is 20 to 310 px, so a cell at the top (30 px)
                            // would give 10 px and is pushed down to 20.
                            if (yPos < maxPixelPosition)    // If label is too high (not enough space for the label), move it manually
                            {
                                yPos = maxPixelPosition;
                            }
                            else if (yPos > minPixelPosition - 20)
                            {
                                yPos = minPixelPosition - 20;
                            }

                            // Calculates position of chart so that it is in the center of the bar.
                            yPos = axisY.PixelPositionToValue(yPos);

                            // Change position of the annotation
                            chart.Annotations[i].Y = yPos;
                        }
                    }
                    // Texts past the current cell count are blanked, so values left from an
                    // earlier, larger cell count disappear.
                    for (int i = chart.Series["voltagesBal"].Points.Count; i < 16; i++)
                    {
                        // Clear verage cell voltage texts
                        cellVoltageTexts[i].Text = "";
                    }
                }
                else
                {
                    // With no data, every annotation is parked 20 px above the axis minimum.
                    for (int i = 0; i < chart.Annotations.Count; i++)
                    {
                        // Set annotation to y min of chart
                        chart.Annotations[i].Y = axisY.PixelPositionToValue(minPixelPosition - 20);  
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the hosted chart the same size as the control; the new size is truncated to whole
        /// pixels.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            chartBatVoltage.Width = (int)e.NewSize.Width;
            chartBatVoltage.Height = (int)e.NewSize.Height;
        }
    }
}
