/// <summary>
/// Menu item flags combined as bits; several names share zero, so those options are the unset
/// default.
/// </summary>
public enum ItemFlags
{
	mfUnchecked = 0,
	mfString = 0,
	mfDisabled = 2,
	mfGrayed = 1,
	mfChecked = 8,
	mfPopup = 16,
	mfBarBreak = 32,
	mfBreak = 64,
	mfByPosition = 1024,
	mfByCommand = 0,
	mfSeparator = 2048
}
