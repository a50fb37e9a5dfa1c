/*
 * Counts working seconds toward a break reminder, one ProcessSecond call per elapsed second, and
 * signals when a break notice is due. Rest seconds build up separately, and a long enough unbroken
 * rest clears every counter through Reset.
 */
namespace EarnTime.Windows.App.Services;

public class BreakReminderService
{
    private int _workSeconds;
    private int _restSeconds;
    private bool _breakNotified;
    private int _secondsSinceLastNotify;

    public int WorkLimitSeconds { get; set; } = 45 * 60;
    public int RepeatIntervalSeconds { get; set; } = 10 * 60;
    public int RestResetSeconds { get; set; } = 5 * 60;

    public int CurrentWorkSeconds => _workSeconds;
    public int CurrentRestSeconds => _restSeconds;

    /// <summary>
    /// Returns true on the second work reaches WorkLimitSeconds, then again every
    /// RepeatIntervalSeconds working seconds; with the defaults that is at 2700, 3300 and 3900. Any
    /// working second zeroes rest, so rest has to be continuous, and a repeat interval of zero
    /// stops all repeats.
    /// </summary>
    public bool ProcessSecond(bool isWorking)
    {
        if (isWorking)
        {
            _restSeconds = 0;
            _workSeconds++;

            if (_workSeconds >= WorkLimitSeconds)
            {
                if (!_breakNotified)
                {
                    _breakNotified = true;
                    _secondsSinceLastNotify = 0;
                    return true;
                }
                else
                {
                    _secondsSinceLastNotify++;
                    if (RepeatIntervalSeconds > 0 && _secondsSinceLastNotify >= RepeatIntervalSeconds)
                    {
                        _secondsSinceLastNotify = 0;
                        return true;
                    }
                }
            }
        }
        else
        {
            _restSeconds++;
            if (_restSeconds >= RestResetSeconds)
            {
                Reset();
            }
        }

        return false;
    }

    public void Reset()
    {
        _workSeconds = 0;
        _restSeconds = 0;
        _breakNotified = false;
        _secondsSinceLastNotify = 0;
    }
}
