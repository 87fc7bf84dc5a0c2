namespace D2_Service
{
	internal enum ScheduleItemType
	{
		LOWER3ND_END_OF_SEGMENT = BrandoResourceType.Lower3rdTails
	}
}
