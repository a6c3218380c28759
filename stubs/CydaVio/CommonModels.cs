// Stand-in for the maker's common digital commerce models: the response containers, store
// locations and perks that the site reads from the back-end services.
using System.Collections.Generic;

namespace CydaVio.Business.DigitalCommerce.Common.Models
{
    public class SpecificResponseContainer<T>
    {
        public T results { get; set; }
    }

    public class CollectionResponseContainer<T>
    {
        public List<T> results { get; set; }
    }
}

namespace CydaVio.Business.DigitalCommerce.Common.Models.Locations
{
    public class LocationModel
    {
        public string Name { get; set; }
        public LocationAddress Address { get; set; }
    }

    public class LocationAddress
    {
        public string lineOne { get; set; }
        public string lineTwo { get; set; }
        public string City { get; set; }
        public LocationState State { get; set; }
        public string Zip { get; set; }
    }

    public class LocationState
    {
        public string Abbreviation { get; set; }
    }
}

namespace CydaVio.Business.DigitalCommerce.Common.Models.Perks
{
    public class PerksResponse
    {
        public decimal? CurrentFuelPerks { get; set; }
        public decimal? CurrentPercentOffGroceries { get; set; }
        public decimal? CurrentPerksPoints { get; set; }
        public decimal? MyPerksDollarsOff { get; set; }
        public PerksEnrollmentDetail PerksEnrollmentDetail { get; set; }
    }

    public class PerksEnrollmentDetail
    {
        public bool IsMyPerksHousehold { get; set; }
        public bool IsMyPerksProHousehold { get; set; }
    }
}
