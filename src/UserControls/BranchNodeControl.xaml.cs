using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ProjectDatabase.Models;

namespace ProjectDatabase.UserControls
{
    /// <summary>
    /// Логика взаимодействия для BranchNodeControl.xaml
    /// </summary>
    public partial class BranchNodeControl : UserControl
    {
        /// <summary>
        /// Each value maps to an icon in UpdateStatusIcon; a value without a case falls back to the
        /// in-progress icon.
        /// </summary>
        public enum BranchStatus
        {
            Active,     // Активные 
            Completed,  // Выполнено
            Cancelled,  // Отменено
            InProgress, // В процессе, незакончены
            Important,  // Важные моменты
            Assigned,   // Дорабатывается по просьбам
            DeadIdea    // Больше не нужна
        }

        public BranchNode Branch { get; private set; }

        // Флаги / переменные для перетаскивания
        private bool isDragging;
        private Point mouseOffset;

        // Если нужно будет связать двойной клик и т.д. с внешним кодом, 
        // объявляем свои события
        public event RoutedEventHandler DoubleClick;
        public event RoutedEventHandler RightClick; // можно вызывать в ContextMenu
        public event EventHandler PositionChanged;

        /// <summary>
        /// Icons load as pack URIs from application resources, so each image must be built into the
        /// assembly at exactly that relative path.
        /// </summary>
        public void UpdateStatusIcon()
        {
            string iconPath = Branch.Status switch
            {
                BranchStatus.Completed => "Images/check.png",
                BranchStatus.Cancelled => "Images/cross.png",
                BranchStatus.InProgress => "Images/inprogress.png",
                BranchStatus.Active => "Images/active.png",
                BranchStatus.Important => "Images/important.png",
                BranchStatus.Assigned => "Images/assigned.png",
                BranchStatus.DeadIdea => "Images/deadidea.png",
                _ => "Images/inprogress.png"
            };

            StatusIcon.Source = new BitmapImage(
                new Uri($"pack://application:,,,/{iconPath}", UriKind.Absolute));
        }

        /// <summary>
        /// The caller's BranchNode is kept by reference; dragging and UpdateTitle write straight
        /// into it.
        /// </summary>
        public BranchNodeControl(BranchNode branch)
        {
            InitializeComponent();
            Branch = branch;

            // Отобразим название
            TitleText.Text = branch.Name;

            // Подпишемся на события мыши внутри контрола
            this.MouseLeftButtonDown += BranchNodeControl_MouseLeftButtonDown;
            this.MouseLeftButtonUp += BranchNodeControl_MouseLeftButtonUp;
            this.MouseMove += BranchNodeControl_MouseMove;
            this.MouseRightButtonDown += BranchNodeControl_MouseRightButtonDown;
            UpdateStatusIcon();
        }


        // Двойной клик – например, открыть рецептуры
        private void BranchNodeControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Если двойной клик - открываем окно рецептур
            if (e.ClickCount == 2)
            {
                // Сообщаем подписчикам о двойном клике
                DoubleClick?.Invoke(this, new RoutedEventArgs());
            }
            else
            {
                // Запускаем перетаскивание
                isDragging = true;
                // The pointer's offset inside the control is kept so the control doesn't jump to
                // put its corner under the cursor.
                mouseOffset = e.GetPosition(this);
                // Mouse capture keeps MouseMove and MouseLeftButtonUp arriving after the pointer
                // leaves the control.
                CaptureMouse();
            }
        }

        /// <summary>
        /// Branch.X and Branch.Y are written only on release of a drag begun on this control;
        /// during MouseMove only the control moves.
        /// </summary>
        private void BranchNodeControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isDragging)
                return;
            isDragging = false;
            ReleaseMouseCapture();

            if (Parent is Canvas canvas)
            {
                // Новая позиция относительно Canvas
                Point newPos = e.GetPosition(canvas);
                // Example: pointer at (300, 200) on the canvas with offset (10, 5) puts the
                // control's top-left at (290, 195).
                double newLeft = newPos.X - mouseOffset.X;
                double newTop = newPos.Y - mouseOffset.Y;

                Canvas.SetLeft(this, newLeft);
                Canvas.SetTop(this, newTop);

                Branch.X = newLeft;
                Branch.Y = newTop;

                // Сообщаем, что позиция изменилась
                PositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void BranchNodeControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isDragging)
                return;

            if (Parent is Canvas canvas)
            {
                var mousePos = e.GetPosition(canvas);
                double newLeft = mousePos.X - mouseOffset.X;
                double newTop = mousePos.Y - mouseOffset.Y;

                Canvas.SetLeft(this, newLeft);
                Canvas.SetTop(this, newTop);

                // Для отрисовки линий нужно перерисовывать соединения
                PositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only notifies subscribers; no menu is opened here.
        /// </summary>
        private void BranchNodeControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            RightClick?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Renames the underlying BranchNode as well as the label; nothing is saved here.
        /// </summary>
        public void UpdateTitle(string newTitle)
        {
            Branch.Name = newTitle;
            TitleText.Text = newTitle;
        }
    }
}
