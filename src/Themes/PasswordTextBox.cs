/*
 * A text box that holds one number in Data and displays it either as a single '*' or, when
 * IsShowPassword is true, as the number itself. Typed input that parses as a byte replaces Data
 * and redraws the text, while non-digit characters are dropped. Enter or losing focus redraws the
 * text and runs Command with CommandParameter, also passing CommandTarget when Command is a
 * RoutedCommand. The command's CanExecuteChanged event switches IsEnabled to match CanExecute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Text.RegularExpressions;

namespace PERSP.Themes
{
    class PasswordTextBox : TextBox
    {
        /// <summary>
        /// Replaced by AddCommand on every Command change, even when the new command is null.
        /// </summary>
        private EventHandler canExecuteChangedHandler;

        public PasswordTextBox()
        {
            // Text is drawn once the control loads, so the first display reflects the initial Data
            // and IsShowPassword.
            Loaded += (s, e) => showHidePassword(this);
        }

        public int MinValue
        {
            get { return (int)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public int MaxValue
        {
            get { return (int)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public int Data
        {
            get { return (int)GetValue(DataProperty); }
            set {
                SetValue(DataProperty, value); }
        }

        public Boolean IsShowPassword
        {
            get { return (Boolean)GetValue(IsShowPasswordProperty); }
            set { SetValue(IsShowPasswordProperty, value); }
        }

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(int), typeof(PasswordTextBox), new PropertyMetadata(0));
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(int), typeof(PasswordTextBox), new PropertyMetadata(9));
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(int), typeof(PasswordTextBox), new PropertyMetadata(0, isShowPasswordPropertyChangedCallBack));
        /// <summary>
        /// Changing IsShowPassword or Data redraws Text at once, so toggling IsShowPassword reveals
        /// or masks the current Data, and a new Data shows at once.
        /// </summary>
        public static readonly DependencyProperty IsShowPasswordProperty = DependencyProperty.Register("IsShowPassword", typeof(Boolean), typeof(PasswordTextBox), new PropertyMetadata(false, isShowPasswordPropertyChangedCallBack));

        static void isShowPasswordPropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordTextBox passwordTextBox = (PasswordTextBox)d;
            if (passwordTextBox != null)
            {
                showHidePassword(passwordTextBox);
            }
        }

        /// <summary>
        /// Masked text is always exactly one '*', whatever Data holds; shown text is Data in
        /// decimal, such as '7'.
        /// </summary>
        static void showHidePassword(PasswordTextBox textBox)
        {
            if (textBox.IsShowPassword)
            {
                textBox.Text = textBox.Data.ToString();
            }
            else
            {
                textBox.Text = "*";
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            // The pattern also accepts an empty string, which then fails Byte.TryParse and reaches
            // the base handler unchanged.
            if (!Regex.IsMatch(e.Text, @"^[0-9]*$"))
            {
                e.Handled = true;
            }
            else
            {
                // Example: typing 7 sets Data to 7 and redraws Text as '*' or '7'; input such as
                // 300 overflows a byte, fails the parse and is left to the base handler.
                if (Byte.TryParse(e.Text, out byte value))
                {
                    Data = value;
                    showHidePassword(this);
                    // Text is a single character after a masked redraw, so index 1 puts the caret
                    // after it.
                    Select(1, 0);
                    // Text already holds the digit, so the base must not insert it again.
                    e.Handled = true;
                }
            }
            base.OnTextInput(e);

        }

        /// <summary>
        /// Redraws before running Command, so a digit that was visible is masked again, unless
        /// IsShowPassword is set, by the time the command runs.
        /// </summary>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            showHidePassword(this);
            ExcuteCommand();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only Return is acted on; pressing Enter and then leaving the box runs Command twice,
            // once here and once in OnLostFocus.
            if (e.Key == Key.Return)
            {
                showHidePassword(this);
                ExcuteCommand();
            }
        }







        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Called when Command changes; moves the CanExecuteChanged subscription from the old
        /// command to the new one.
        /// </summary>
        private static void CommandPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordTextBox btn = d as PasswordTextBox;
            if (btn != null)
            {
                btn.HookUpCommand((ICommand)e.OldValue, (ICommand)e.NewValue);
            }
        }

        private void HookUpCommand(ICommand oldCommand, ICommand newCommand)
        {
            // If oldCommand is not null, then we need to remove the handlers.
            if (oldCommand != null)
            {
                RemoveCommand(oldCommand, newCommand);
            }
            // Runs even when newCommand is null, in which case it only replaces the stored
            // delegate.
            AddCommand(oldCommand, newCommand);
        }

        private void RemoveCommand(ICommand oldCommand, ICommand newCommand)
        {
            // A fresh delegate still removes the earlier subscription, because delegates compare
            // equal when they share a target and method.
            EventHandler handler = new EventHandler(CanExcuteChanged);
            oldCommand.CanExecuteChanged -= handler;
        }

        private void AddCommand(ICommand oldCommand, ICommand newCommand)
        {
            // Each instance holds its own delegate, because a command may keep its handlers only
            // weakly.
            canExecuteChangedHandler = new EventHandler(CanExcuteChanged);
            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += canExecuteChangedHandler;
            }
        }

        /// <summary>
        /// Mirrors CanExecute onto IsEnabled; a RoutedCommand is asked with CommandTarget too, so
        /// its answer depends on the command bindings along that element's route.
        /// </summary>
        private void CanExcuteChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                RoutedCommand routedCommand = Command as RoutedCommand;

                // If a RoutedCommand.
                if (routedCommand != null)
                {
                    if (routedCommand.CanExecute(CommandParameter, CommandTarget))
                    {
                        IsEnabled = true;
                    }
                    else
                    {
                        IsEnabled = false;
                    }
                }
                // If a not RoutedCommand.
                else
                {
                    if (Command.CanExecute(CommandParameter))
                    {
                        IsEnabled = true;
                    }
                    else
                    {
                        IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to null; the callback rewires CanExecuteChanged on every change.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command",
            typeof(ICommand),
            typeof(PasswordTextBox),
            new PropertyMetadata((ICommand)null,
            new PropertyChangedCallback(CommandPropertyChanged)));

        public object Excute
        {
            get { return GetValue(ExcuteProperty); }
            set { SetValue(ExcuteProperty, value); }
        }
        public static readonly DependencyProperty ExcuteProperty = DependencyProperty.Register("Excute",
            typeof(Object),
            typeof(PasswordTextBox),
            new PropertyMetadata(null));

        public object CanExcute
        {
            get { return GetValue(CanExcuteProperty); }
            set { SetValue(CanExcuteProperty, value); }
        }
        public static readonly DependencyProperty CanExcuteProperty = DependencyProperty.Register("CanExcute",
            typeof(Object),
            typeof(PasswordTextBox),
            new PropertyMetadata(null));

        public IInputElement CommandTarget
        {
            get { return (IInputElement)GetValue(CommandTargetProperty); }
            set { SetValue(CommandTargetProperty, value); }
        }
        public static readonly DependencyProperty CommandTargetProperty = DependencyProperty.Register("CommandTarget",
            typeof(IInputElement),
            typeof(PasswordTextBox),
            new PropertyMetadata(null));


        public Object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter",
            typeof(Object),
            typeof(PasswordTextBox),
            new PropertyMetadata(null));



        /// <summary>
        /// CanExecute is not asked here, and a null Command makes this do nothing. Being virtual,
        /// it lets a subclass change what Enter and focus loss trigger.
        /// </summary>
        protected virtual void ExcuteCommand()
        {
            if (Command != null)
            {
                RoutedCommand routedCommand = Command as RoutedCommand;

                // If a RoutedCommand.
                if (routedCommand != null)
                {
                    routedCommand.Execute(CommandParameter, CommandTarget);
                }
                else
                {
                    Command.Execute(CommandParameter);
                }
            }
        }
    }
}
