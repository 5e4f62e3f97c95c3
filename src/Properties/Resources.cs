namespace P26s2.Properties { static class Resources { } }
